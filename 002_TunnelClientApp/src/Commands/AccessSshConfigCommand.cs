/*
 * Command that signs in interactively, looks up the service for the target's machine and writes an
 * SSH config block for it to standard output.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Access;
using Tunnel.ClientApp.Ssh;

namespace Tunnel.ClientApp.Commands;

internal sealed class AccessSshConfigCommand : AsyncCommand<AccessSshConfigSettings>
{
	public override Task<int> ExecuteAsync(CommandContext context, AccessSshConfigSettings settings) => AccessCommandErrors.RunAsync(async ct =>
	{
		using var access = new AccountAccess(settings.CabinetUrl);

		SshTarget.TryParse(settings.Target, out var target);

		// Prompts go to standard error, so standard output holds only the config and can be
		// redirected into a file.
		var console = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(Console.Error) });
		_ = await access.TokenAsync(ct, interactive: true, console);
		var service = await access.ResolveServiceAsync(target.Machine, ct);
		Console.Out.Write(AccountSshConnection.BuildConfig(service.TunnelId, target.User, settings.CabinetUrl));
	});
}
