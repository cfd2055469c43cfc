using Spectre.Console.Cli;
using Tunnel.ClientApp.Commands.Settings;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientApp.Safety;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Cidr;
using Tunnel.ClientCore.Inspection;
using Tunnel.ClientCore.Ssh;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Commands
{
    /// <summary>
    /// Publishes a local TCP port: the steps of <see cref="HttpCommand"/> for a TCP session, which has no
    /// domain, aliases or public HTTP port.
    /// </summary>
    internal sealed class TcpCommand : AsyncCommand<TcpCommandSettings>
    {
        public override Task<int> ExecuteAsync(CommandContext context, TcpCommandSettings settings) => PublishAsync(settings);

        /// <summary>
        /// Publishes <paramref name="settings"/>' local port as a TCP tunnel; <c>ssh</c> sharing publishes the local SSH
        /// server through here too, with the private SSH host <paramref name="privateSsh"/> makes for the backend.
        /// </summary>
        internal static async Task<int> PublishAsync(TcpLikeCommandSettings settings, Func<string, int, PrivateSshHost?>? privateSsh = null)
        {
            // Refuse an unsupported --region loudly.
            if (UnsupportedOptionGuard.ValidateRegion(settings.Region) is { } regionError)
            {
                SafetyConsole.Refuse(regionError);
                return 1;
            }
            var isDevelopment = Environment.GetEnvironmentVariable("TUNNEL_ENV") == "Development";

            var (host, port) = LocalAddressOption.ParseLocalAddress(settings.Local, "localhost", settings.Port);

            var serverHost = settings.TunnelHost ?? (isDevelopment ? "localhost" : "edge.example");
            var serverPort = settings.TunnelPort ?? ServerConfigurationFactory.DefaultTunnelServerPort;
            var inspect = settings.Inspect.ToLowerInvariant() switch
            {
                "off" => InspectLevel.Off,
                "meta" => InspectLevel.Meta,
                "full" => InspectLevel.Full,
                _ => InspectLevel.Meta
            };
            var outputMode = settings.OutputMode.ToLowerInvariant() switch
            {
                "human" => OutputMode.Human,
                "plain" => OutputMode.Plain,
                _ => OutputMode.Human
            };
            var monitor = settings.Monitor && outputMode == OutputMode.Human;

            // --allow <CIDR>... -> edge IP allowlist. Validated here, loud and early.
            var parsedAllowlist = CidrValidator.Parse(settings.Allow);
            if (parsedAllowlist.Invalid.Count > 0)
            {
                SafetyConsole.Emit(ConsoleColor.Red, "ERROR",
                    $"--allow rejected: not valid CIDR(s): {string.Join(", ", parsedAllowlist.Invalid)}");
                return 1;
            }
            IReadOnlyList<string>? ipAllowlist = parsedAllowlist.Cidrs.Count > 0 ? parsedAllowlist.Cidrs : null;
            if (ipAllowlist != null)
                SafetyConsole.Emit(ConsoleColor.Cyan, "ALLOWLIST", $"Edge IP allowlist active: {string.Join(", ", ipAllowlist)}");

            var options = new TunnelClientOptions(
                serverHost,
                serverPort,
                host,
                port,
                false,
                12004,
                TimeSpan.FromSeconds(10),
                4,
                settings.EnableCircuitBreaker,
                SessionProtocol.Tcp,
                null,
                InspectLevel: inspect,
                Monitor: monitor,
                SelectedLicenseId: settings.License,
                ForceReconnect: settings.Force,
                OutputMode: outputMode,
                IpAllowlist: ipAllowlist,
                RequestedPrimaryHost: null,
                InsecureTls: DevTls.InsecureFromEnvironment(),
                LicenseCacheDirectory: null,
                RequestedTunnelId: TunnelIdOption.Parse(settings.TunnelId),
                AutoTunnel: CliAutoTunnel.ForTarget(settings.Name, SessionProtocol.Tcp, host, port),
                LicenseKeyStore: CliAutoTunnel.LicenseKeys)
            {
                PrivateSsh = privateSsh?.Invoke(host, port),
            };

            // TCP has no aliases, so there is nothing to pre-select.
            return await TunnelCommandHost.RunAsync(options, monitor, settings.LogFormat, 15, name: settings.Name);
        }
    }
}
