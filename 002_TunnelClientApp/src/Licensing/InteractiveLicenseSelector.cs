/*
 * Picks one license from a list, asking the user only when there is a real choice. SelectLicense
 * keeps only Ready licenses and returns null when none remain, first printing a status table
 * unless output is suppressed. Non-interactive, silent and single-choice cases go to a shared
 * AutoLicenseSelector, and the rest get a Spectre.Console selection prompt. Every console line
 * that shows a license secret masks it with LicenseMask.Mask.
 */
using Spectre.Console;
using Tunnel.ClientCore.Lifecycle;
using Tunnel.ClientCore.Licensing;
using Tunnel.ClientApp.Wizard;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Licensing;

/// <summary>
/// CLI-specific license selector using Spectre.Console for interactive prompts.
/// Implements ILicenseSelector from TunnelClientCore.
/// </summary>
public sealed class InteractiveLicenseSelector : ILicenseSelector
{
    private static readonly AutoLicenseSelector Auto = new();
    private readonly Guid? _requestedTunnelId;

    public InteractiveLicenseSelector(Guid? requestedTunnelId = null)
    {
        _requestedTunnelId = requestedTunnelId;
    }

    public LicenseEndpointInfo? SelectLicense(
        List<LicenseEndpointInfo> availableLicenses,
        bool interactive = true,
        bool suppressConsoleOutput = false)
    {
        // Null and empty both mean there is nothing to choose, so nothing is printed.
        if (availableLicenses == null || availableLicenses.Count == 0)
        {
            return null;
        }

        var readyLicenses = availableLicenses
            .Where(l => l.TunnelStatus == TunnelStatus.Ready)
            .ToList();

        if (readyLicenses.Count == 0)
        {
            if (!suppressConsoleOutput)
            {
                AnsiConsole.MarkupLine("[yellow]All licenses are BUSY, DISABLED, or EXPIRED[/]");
                AnsiConsole.MarkupLine($"[dim]{Markup.Escape(BusyLicenseAdvice.ShortForBusyLicense(_requestedTunnelId))}[/]");
                // The table lists every license, not just the ready ones, so the user can see each
                // one's status.
                ShowLicenseTable(availableLicenses);
            }

            return null;
        }

        // A prompt with one option, or one the user cannot see, adds nothing, so the automatic
        // selector decides; it is given the full availableLicenses list rather than readyLicenses.
        if (!interactive || suppressConsoleOutput || readyLicenses.Count == 1)
        {
            var autoSelected = Auto.SelectLicense(availableLicenses, interactive, suppressConsoleOutput);
            // The confirmation line is skipped when the automatic selector returns null and when
            // output is suppressed.
            if (autoSelected != null && !suppressConsoleOutput)
            {
                AnsiConsole.MarkupLine($"[green]Auto-selected license:[/] {LicenseMask.Mask(autoSelected.LicenseSecret)} ({autoSelected.Plan}) -> {autoSelected.Endpoint}");
            }

            return autoSelected;
        }

        return InteractiveSelect(readyLicenses);
    }

    public bool ConfirmReplaceBusy(string endpoint)
    {
        // The prompt defaults to false, so pressing Enter keeps the existing tunnel; the endpoint
        // argument does not appear in the prompt text.
        return AnsiConsole.Confirm("[yellow]License is currently in use. Stop existing tunnel and continue?[/]", false);
    }

    private static LicenseEndpointInfo InteractiveSelect(List<LicenseEndpointInfo> availableLicenses)
    {
        AnsiConsole.MarkupLine("[bold cyan]Multiple licenses available. Please select one:[/]");
        AnsiConsole.WriteLine();

        var selected = AnsiConsole.Prompt(
            new SelectionPrompt<LicenseEndpointInfo>()
                .Title("[cyan]Select license:[/]")
                .PageSize(WizardLayout.ResponsivePageSize(6))
                .AddChoices(availableLicenses)
                .UseConverter(FormatLicenseChoice));

        AnsiConsole.MarkupLine($"[green]Selected:[/] {LicenseMask.Mask(selected.LicenseSecret)} ({selected.Plan}) -> {selected.Endpoint}");
        AnsiConsole.WriteLine();
        return selected;
    }

    internal static string FormatLicenseChoice(LicenseEndpointInfo license)
    {
        var type = license.IsPaid ? "PAID" : "FREE";
        // For a paid default license the result reads like masked-secret (Plan, PAID) -> endpoint
        // plus a green (default) tag, which Spectre renders as markup.
        var defaultMark = license.IsDefault ? " [green](default)[/]" : "";
        return $"{LicenseMask.Mask(license.LicenseSecret)} ({license.Plan}, {type}) -> {license.Endpoint}{defaultMark}";
    }

    private static void ShowLicenseTable(List<LicenseEndpointInfo> licenses)
    {
        var table = new Table();
        table.AddColumn("License ID");
        table.AddColumn("Plan");
        table.AddColumn("Endpoint");
        table.AddColumn("Status");

        // Sorting the bool in descending order puts paid licenses first, and ties are then ordered
        // by TunnelStatus enum value.
        foreach (var license in licenses.OrderByDescending(l => l.IsPaid).ThenBy(l => l.TunnelStatus))
        {
            // Any status without its own case falls through to white.
            var statusColor = license.TunnelStatus switch
            {
                TunnelStatus.Ready => "green",
                TunnelStatus.Busy => "yellow",
                TunnelStatus.ConfigurationSuspended => "red",
                TunnelStatus.SubscriptionSuspended => "grey",
                _ => "white"
            };

            var type = license.IsPaid ? "[cyan](PAID)[/]" : "[dim](free)[/]";
            table.AddRow(
                LicenseMask.Mask(license.LicenseSecret),
                $"{license.Plan} {type}",
                license.Endpoint,
                $"[{statusColor}]{license.TunnelStatus}[/]"
            );
        }

        AnsiConsole.Write(table);
        AnsiConsole.WriteLine();
    }
}
