using Spectre.Console;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Access;
using Tunnel.ClientApp.Commands.Settings;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientApp.Safety;
using Tunnel.ClientApp.Ssh;
using Tunnel.ClientCore.Ssh;

namespace Tunnel.ClientApp.Commands;

/// <summary>
/// <c>xtunnel ssh</c>: shares the local SSH server (public TCP by default, or <c>--private</c> through the relay with an
/// access file), uses an access file (<c>--connect</c>, <c>--proxy</c>, <c>--print-config</c>), or connects to an
/// account machine (<c>user@machine</c>, with <c>--proxy-machine</c> as its ProxyCommand).
/// </summary>
internal sealed class SshCommand : AsyncCommand<SshCommandSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, SshCommandSettings settings)
    {
        // --private skips the publishing-option check, so the region is refused here, as http does.
        if (UnsupportedOptionGuard.ValidateRegion(settings.Region) is { } regionError)
        {
            SafetyConsole.Refuse(regionError);
            return 1;
        }

        if (settings.ProxyMachine is not null)
            return await AccessCommandErrors.RunAsync(async ct =>
            {
                using var access = new AccountAccess(settings.CabinetUrl);
                // stdout carries SSH bytes only: the login prompt goes to stderr.
                var console = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(Console.Error) });
                var connection = await access.Api.ConnectAsync(Guid.Parse(settings.ProxyMachine), await access.TokenAsync(ct, interactive: true, console), ct);
                await PrivateSshProxy.RunAsync(new Uri(connection.RelayUrl), connection.Ticket, DevTls.InsecureFromEnvironment(), Console.OpenStandardInput(), Console.OpenStandardOutput(), ct);
            });

        if (settings.IsAccountConnection)
        {
            SshTarget.TryParse(settings.Target, out var target);
            var exitCode = 0;
            var result = await AccessCommandErrors.RunAsync(async ct =>
            {
                using var access = new AccountAccess(settings.CabinetUrl);
                var service = await access.ResolveServiceAsync(target!.Machine, ct);
                exitCode = await OpenSsh.RunAsync(AccountSshConnection.HostAlias(service.TunnelId),
                    AccountSshConnection.ProxyCommand(OpenSsh.SelfExecutable, service.TunnelId, settings.CabinetUrl),
                    settings.User ?? target.User, settings.Identity, settings.SshConfig, settings.Command, ct);
            });
            return result != 0 ? result : exitCode;
        }

        if ((settings.PrintConfig ?? settings.Connect ?? settings.Proxy) is { } fileName)
        {
            var path = Path.GetFullPath(fileName);
            try
            {
                var file = PrivateSshAccessFile.Read(path);
                var alias = "xtunnel-" + file.TunnelId.ToString("D");
                if (settings.PrintConfig is not null)
                {
                    Console.Out.Write(OpenSsh.HostBlock(alias, null, "xtunnel ssh --proxy " + OpenSsh.Quote(path)));
                    return 0;
                }

                if (settings.Connect is not null)
                    return await OpenSsh.RunAsync(alias, OpenSsh.Quote(OpenSsh.SelfExecutable) + " ssh --proxy " + OpenSsh.Quote(path),
                        settings.User, settings.Identity, settings.SshConfig, settings.Command, CancellationToken.None);

                // The relay's SSH door for the tunnel is on the host and port the serving side attached through.
                var relay = new UriBuilder(file.RelayUrl ?? throw new InvalidDataException($"'{path}' names no relay.")) { Path = "/ssh/" + file.TunnelId.ToString("D"), Query = "" }.Uri;
                await PrivateSshProxy.RunAsync(relay, file.Key, DevTls.InsecureFromEnvironment(), Console.OpenStandardInput(), Console.OpenStandardOutput(), CancellationToken.None);
                return 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Net.WebSockets.WebSocketException or HttpRequestException)
            {
                SafetyConsole.Emit(ConsoleColor.Red, "SSH", ex is FileNotFoundException or DirectoryNotFoundException ? "Access file not found: " + path : ex.Message);
                return 1;
            }
        }

        return await ShareAsync(settings);
    }

    /// <summary>Publishes the local SSH server: a public TCP tunnel, or with --private a relay-only service with an access file.</summary>
    private static Task<int> ShareAsync(SshCommandSettings settings) =>
        TcpCommand.PublishAsync(settings, (host, port) =>
            settings.Private ? new PrivateSshHost(settings.AccessFile, settings.Name ?? $"{host}-{port}") : null);
}
