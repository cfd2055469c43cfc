/*
 * Picks which license endpoint a tunnel should use from a list, considering only licenses whose
 * status is Free. If no license is Free, it reports the problem, shows a status table of all
 * licenses unless output is suppressed, and returns null. A non-interactive call, a single Free
 * license, or suppressed output each resolves to the default Free license, or else the first Free
 * one. Otherwise a console menu lists the Free licenses. FormatLicenseChoice builds the menu text
 * and ExtractLicenseId maps the chosen line back to a license, so both rely on the license ID
 * coming first and being followed by a space.
 */
using Spectre.Console;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore
{
    /// <summary>
    /// Interactive license selector when multiple licenses are available
    /// Shows a menu for user to choose which license to use
    /// </summary>
    public sealed class LicenseSelector
    {
        /// <summary>
        /// Selects a license from the list, with interactive selection if multiple available
        /// </summary>
        public LicenseEndpointInfo? SelectLicense(List<LicenseEndpointInfo> availableLicenses, bool interactive = true, bool suppressConsoleOutput = false)
        {
            // A null list and an empty list are treated the same way: a message and a null result.
            if (availableLicenses == null || availableLicenses.Count == 0)
            {
                ConsoleHelper.WriteLine("[yellow]No licenses available for this account[/]", suppressConsoleOutput);
                return null;
            }

            // Filter to FREE status licenses only
            var freeLicenses = availableLicenses.Where(l => l.TunnelStatus == TunnelStatus.Free).ToList();

            if (freeLicenses.Count == 0)
            {
                ConsoleHelper.WriteLine("[yellow]All licenses are BUSY, DISABLED, or EXPIRED[/]", suppressConsoleOutput);
                ConsoleHelper.WriteLine("[dim]Use --force to replace an existing tunnel[/]", suppressConsoleOutput);
                
                // Show all licenses with their status
                if (!suppressConsoleOutput)
                {
                    ShowLicenseTable(availableLicenses);
                }
                return null;
            }

            // This check runs before the suppressed-output branch, so this path still sends its
            // message through ConsoleHelper. For example, Free licenses [A, B (default)] yield B,
            // and [A, B] with no default yield A.
            if (!interactive || freeLicenses.Count == 1)
            {
                // Non-interactive mode or only one license - return default or first
                var selected = freeLicenses.FirstOrDefault(l => l.IsDefault) ?? freeLicenses.First();
                ConsoleHelper.WriteLine($"[green]Auto-selected license:[/] {selected.LicenseId} ({selected.Plan}) → {selected.Endpoint}", suppressConsoleOutput);
                return selected;
            }

            // SERVICE MODE: No interactive prompt, just return default or first
            if (suppressConsoleOutput)
            {
                // This is reached only when interactive is true, at least two licenses are Free
                // and output is suppressed, so no prompt is shown and no message is written.
                var defaultLicense = freeLicenses.FirstOrDefault(l => l.IsDefault) ?? freeLicenses.First();
                return defaultLicense;
            }

            // Interactive selection - USER CONSOLE ONLY
            return InteractiveSelect(freeLicenses);
        }

        private LicenseEndpointInfo InteractiveSelect(List<LicenseEndpointInfo> availableLicenses)
        {
            AnsiConsole.MarkupLine("[bold cyan]Multiple licenses available. Please select one:[/]");
            AnsiConsole.WriteLine();

            var choices = availableLicenses
                .Select(l => FormatLicenseChoice(l))
                .ToList();

            var selection = AnsiConsole.Prompt(
                new SelectionPrompt<string>()
                    .Title("[cyan]Select license:[/]")
                    .PageSize(10)
                    .AddChoices(choices));

            // Extract license ID from selection
            string licenseId = ExtractLicenseId(selection);
            // The ID parsed from the picked text is matched against the same list the choices were
            // built from.
            var selectedLicense = availableLicenses.First(l => l.LicenseId == licenseId);

            AnsiConsole.MarkupLine($"[green]Selected:[/] {selectedLicense.LicenseId} ({selectedLicense.Plan}) → {selectedLicense.Endpoint}");
            AnsiConsole.WriteLine();

            return selectedLicense;
        }

        private string FormatLicenseChoice(LicenseEndpointInfo license)
        {
            string tier = license.IsPaid ? "PAID" : "FREE";
            string statusStr = license.IsDefault ? " [green](default)[/]" : "";
            
            // The license ID must stay first and be followed by a space, because ExtractLicenseId
            // cuts the selection at the first space.
            return $"{license.LicenseId} ({license.Plan}, {tier}) → {license.Endpoint}{statusStr}";
        }

        private string ExtractLicenseId(string choice)
        {
            // Extract license ID from formatted choice string (format: "LICENSE-001 (Premium...")
            var parts = choice.IndexOf(' ');
            // A space at index 0, or no space at all, returns the whole choice unchanged; "LIC-7
            // (Pro, PAID) → host" gives "LIC-7".
            if (parts > 0)
            {
                return choice.Substring(0, parts);
            }
            return choice;
        }

        private void ShowLicenseTable(List<LicenseEndpointInfo> licenses)
        {
            var table = new Table();
            table.AddColumn("License ID");
            table.AddColumn("Plan");
            table.AddColumn("Endpoint");
            table.AddColumn("Status");

            // Paid licenses come first because true sorts after false and the order is descending;
            // ties follow the TunnelStatus enum order.
            foreach (var license in licenses
                .OrderByDescending(l => l.IsPaid)
                .ThenBy(l => l.TunnelStatus))
            {
                // Any status not listed here falls back to white.
                var statusColor = license.TunnelStatus switch
                {
                    TunnelStatus.Free => "green",
                    TunnelStatus.Busy => "yellow",
                    TunnelStatus.Disabled => "red",
                    TunnelStatus.Expired => "grey",
                    _ => "white"
                };

                var tierStr = license.IsPaid ? "[cyan](PAID)[/]" : "[dim](free)[/]";

                table.AddRow(
                    license.LicenseId,
                    $"{license.Plan} {tierStr}",
                    license.Endpoint,
                    $"[{statusColor}]{license.TunnelStatus}[/]"
                );
            }

            AnsiConsole.Write(table);
            AnsiConsole.WriteLine();
        }
    }
}
