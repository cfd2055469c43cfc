/*
 * Signs in by forcing a token refresh through AccountAccess; the confirmation is printed only if
 * that call returns without throwing.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Access;

namespace Tunnel.ClientApp.Commands;

internal sealed class AccessLoginCommand : AsyncCommand<AccessSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, AccessSettings settings) =>
        AccessCommandErrors.RunAsync(async ct =>
        {
            using var access = new AccountAccess(settings.CabinetUrl);
            await access.TokenAsync(ct, forceRefresh: true);
            AnsiConsole.MarkupLine("[green]Account connected[/]");
        });
}
