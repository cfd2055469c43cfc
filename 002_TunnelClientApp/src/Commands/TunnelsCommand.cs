using Spectre.Console;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Commands.Settings;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientCore;

namespace Tunnel.ClientApp.Commands;

/// <summary>
/// Lists the tunnels of the licences bound to this computer, with the ids <c>--tunnel-id</c> takes, as the tunnel
/// server's licence discovery reports them.
/// </summary>
internal sealed class TunnelsCommand : AsyncCommand<TunnelsCommandSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, TunnelsCommandSettings settings)
    {
        var server = ServerConfigurationFactory.Create();
        var options = new TunnelClientOptions(
            settings.TunnelHost ?? server.TunnelServerHost,
            settings.TunnelPort ?? server.TunnelServerPort,
            "localhost",
            80,
            InsecureTls: settings.InsecureTls || DevTls.InsecureFromEnvironment());

        var licenses = await new LicenseResolver(options).GetAvailableLicensesAsync(CancellationToken.None);
        if (licenses is not { Count: > 0 })
        {
            AnsiConsole.MarkupLine("[yellow]This computer has no licence on this server.[/]");
            AnsiConsole.MarkupLine("[dim]Bind one with `xtunnel register <KEY>`.[/]");
            return 1;
        }

        var table = new Table().Border(TableBorder.Rounded);
        foreach (var header in TunnelsTable.Headers)
        {
            table.AddColumn(header);
        }

        foreach (var row in TunnelsTable.BuildRows(licenses))
        {
            table.AddRow(row.Select(Markup.Escape).ToArray());
        }

        AnsiConsole.Write(table);
        return 0;
    }
}
