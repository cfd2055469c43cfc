/*
 * Lists the account's machines by getting a force-refreshed token, querying the list API and
 * printing each machine's name, presence and comma-joined service kinds on one line, or a notice
 * when the list is empty.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Access;

namespace Tunnel.ClientApp.Commands;

internal sealed class AccessListCommand : AsyncCommand<AccessSettings>
{
    public override Task<int> ExecuteAsync(CommandContext context, AccessSettings settings) =>
        AccessCommandErrors.RunAsync(async ct =>
        {
            using var access = new AccountAccess(settings.CabinetUrl);
            var response = await access.Api.ListAsync(await access.TokenAsync(ct, forceRefresh: true), ct);
            foreach (var machine in response.Machines)
                AnsiConsole.WriteLine($"{machine.Name}  {machine.Presence}  {string.Join(", ", machine.Services.Select(s => s.Kind))}");
            if (response.Machines.Count == 0) AnsiConsole.WriteLine("No registered machines.");
        });
}
