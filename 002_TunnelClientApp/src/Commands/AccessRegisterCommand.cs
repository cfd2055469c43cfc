/*
 * Registers this machine for private SSH. It settles a machine name (from the option, or a prompt
 * whose default is derived from the host name), a local SSH target (localhost:22 by default) and a
 * licence (from the option, or an interactive menu). It then calls RegisterAsync with the
 * configured tunnel server and prints how to serve and connect.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;
using Tunnel.ClientApp.Access;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientApp.Wizard;
using Tunnel.ClientCore.Lifecycle;
using Tunnel.ClientCore.ViewModel;
using Tunnel2.Contracts.Access;

namespace Tunnel.ClientApp.Commands;

internal sealed class AccessRegisterCommand : AsyncCommand<AccessRegisterSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, AccessRegisterSettings settings) =>
        AccessCommandErrors.RunAsync(async ct =>
        {
            var config = ServerConfigurationFactory.Create();
            var name = settings.Name ?? AnsiConsole.Prompt(new TextPrompt<string>("[bold]Machine name:[/]").DefaultValue(DefaultName()).Validate(AccessVocabulary.IsMachineName));
            // Checked again because a --name option bypasses the prompt's validator.
            if (!AccessVocabulary.IsMachineName(name)) throw new ArgumentException("Invalid machine name.");
            var (host, port) = LocalAddressOption.ParseLocalAddress(settings.Local, "localhost", 22);
            using var access = new AccountAccess(settings.CabinetUrl);
            // Without --license, the menu lists licences from the same tunnel server that the
            // registration is sent to.
            var licenseId = settings.License ?? await SelectLicenseAsync(config.TunnelServerHost, config.TunnelServerPort, ct);
            var registration = await access.RegisterAsync(name, licenseId, host, port, config.TunnelServerHost, config.TunnelServerPort, ct);
            AnsiConsole.MarkupLine("[green]SSH registered: " + Markup.Escape(registration.Name) + "[/]");
            AnsiConsole.WriteLine("Serve: xtunnel access serve");
            AnsiConsole.WriteLine("Connect: xtunnel ssh <user>@" + registration.Name);
        });

    internal static string DefaultName()
    {
        // Example: "Dev_Box.01" is lowercased, every non-ASCII-alphanumeric character becomes '-',
        // giving "dev-box-01", and leading and trailing dashes are trimmed.
        var name = new string(Environment.MachineName.ToLowerInvariant().Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        // Cutting to the length limit can leave a trailing dash, which is why the result is
        // trimmed again.
        if (name.Length > AccessVocabulary.MaxNameLength) name = name[..AccessVocabulary.MaxNameLength].TrimEnd('-');
        // Falls back to a fixed name when the result is still invalid, for example when it is
        // empty after trimming.
        return AccessVocabulary.IsMachineName(name) ? name : "my-server";
    }

    internal static async Task<string> SelectLicenseAsync(string host, int port, CancellationToken ct)
    {
        // These options are built only to query the available licences; the registration gets its
        // local host and port separately.
        var options = new Tunnel.ClientCore.TunnelClientOptions(host, port, "localhost", 22, false, 12004, InsecureTls: DevTls.InsecureFromEnvironment());
        var licenses = await new LicenseResolver(options).GetAvailableLicensesAsync(ct);
        if (licenses is not { Count: > 0 }) throw new AccessSetupException(AccessSetupError.NoLicences);
        var menu = WizardLicenseMenuModelBuilder.Build(licenses, WizardMenuKind.ServerAccessRegistration);
        var result = new WizardRenderer().RenderLicenseMenu(menu, AnsiConsole.Console, ct);
        // Dismissing the menu throws OperationCanceledException, which RunAsync turns into exit
        // code 130.
        return result?.LicenseId ?? throw new OperationCanceledException();
    }
}
