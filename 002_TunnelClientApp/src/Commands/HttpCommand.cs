/*
 * Starts an HTTP tunnel from the command line. It rejects an unsupported region or invalid --allow
 * CIDRs with exit code 1, then resolves the local target, the server endpoint, the inspection
 * level and the output mode from the settings. It packs these into TunnelClientOptions, including
 * an auto-reconnect target and the stored licence keys from CliAutoTunnel. TunnelCommandHost runs
 * the tunnel, with SelectAliasIfAmbiguousAsync passed as the pre-select hook, which can add a
 * primary host chosen from the licence's aliases.
 */
using Spectre.Console.Cli;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Tunnel.ClientApp.Commands.Settings;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientApp.Safety;
using Tunnel.ClientApp.Wizard;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Cidr;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Inspection;
using Tunnel.ClientCore.Lifecycle;
using Tunnel.ClientCore.ViewModel;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Commands
{
    internal sealed class HttpCommand : AsyncCommand<HttpCommandSettings>
    {
        public override async Task<int> ExecuteAsync(CommandContext context, HttpCommandSettings settings)
        {
            // Refuse an unsupported --region loudly.
            if (UnsupportedOptionGuard.ValidateRegion(settings.Region) is { } regionError)
            {
                SafetyConsole.Refuse(regionError);
                return 1;
            }
            // Only the exact value "Development" changes the default server host to localhost.
            var isDevelopment = Environment.GetEnvironmentVariable("TUNNEL_ENV") == "Development";

            // --port supplies the default port, and --local can override the host and port.
            var (host, port) = LocalAddressOption.ParseLocalAddress(settings.Local, "localhost", settings.Port);
            if (!string.IsNullOrWhiteSpace(settings.Domain))
                SafetyConsole.Emit(ConsoleColor.Cyan, "DOMAIN", $"Requesting primary host: {settings.Domain!.Trim()}");

            // An explicit --tunnel-host or --tunnel-port always takes precedence over the
            // defaults.
            var serverHost = settings.TunnelHost ?? (isDevelopment ? "localhost" : "edge.example");
            var serverPort = settings.TunnelPort ?? ServerConfigurationFactory.DefaultTunnelServerPort;
            // --verbose forces full inspection. Otherwise the value is lowercased, so "FULL" gives
            // Full, and any unknown value such as "none" falls back to Meta.
            var inspect = settings.Verbose ? InspectLevel.Full : settings.Inspect.ToLowerInvariant() switch
            {
                "off" => InspectLevel.Off,
                "meta" => InspectLevel.Meta,
                "full" => InspectLevel.Full,
                _ => InspectLevel.Meta
            };
            // Any output mode other than "plain" (after lowercasing) gives human output.
            var outputMode = settings.OutputMode.ToLowerInvariant() switch
            {
                "human" => OutputMode.Human,
                "plain" => OutputMode.Plain,
                _ => OutputMode.Human
            };
            // The live monitor runs only for human output and only when --quiet is not set.
            var monitor = settings.Monitor && !settings.Quiet && outputMode == OutputMode.Human;

            // --allow <CIDR>... -> edge IP allowlist. Validated here, loud and early.
            var parsedAllowlist = CidrValidator.Parse(settings.Allow);
            // A single invalid entry rejects the whole list, and every invalid entry is shown in
            // the error.
            if (parsedAllowlist.Invalid.Count > 0)
            {
                SafetyConsole.Emit(ConsoleColor.Red, "ERROR",
                    $"--allow rejected: not valid CIDR(s): {string.Join(", ", parsedAllowlist.Invalid)}");
                return 1;
            }
            // When there are no valid CIDRs, the allowlist is null rather than an empty list, and
            // no ALLOWLIST line is printed.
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
                SessionProtocol.Http,
                settings.PublicHttpPort,
                InspectLevel: inspect,
                Monitor: monitor,
                SelectedLicenseId: settings.License,
                ForceReconnect: settings.Force,
                OutputMode: outputMode,
                IpAllowlist: ipAllowlist,
                RequestedPrimaryHost: settings.Domain,
                InsecureTls: settings.InsecureTls || DevTls.InsecureFromEnvironment(),
                LicenseCacheDirectory: null,
                RequestedTunnelId: TunnelIdOption.Parse(settings.TunnelId),
                // Zero-config: auto-reconnect via the licence keys the cabinet issued.
                AutoTunnel: CliAutoTunnel.ForTarget(settings.Name, SessionProtocol.Http, host, port),
                LicenseKeyStore: CliAutoTunnel.LicenseKeys);

            // With no explicit `--domain`, show the alias menu when the licence has more than one.
            return await TunnelCommandHost.RunAsync(options, monitor, settings.LogFormat, settings.History, settings.BackendTimeout, preSelect: SelectAliasIfAmbiguousAsync, name: settings.Name);
        }

        /// <summary>
        /// When the licence has more than one alias and no `--domain` was given, render the
        /// license menu for its aliases and request the chosen host as the primary host; single-alias
        /// licences, a failed lookup or a cancelled prompt leave the options unchanged.
        /// </summary>
        private static async Task<TunnelClientOptions> SelectAliasIfAmbiguousAsync(TunnelClientOptions options, LicenseResolver licenseResolver, CancellationToken ct)
        {
            // The step is skipped when --domain was given or no licence was selected, because
            // aliases are looked up through the selected licence.
            if (!string.IsNullOrWhiteSpace(options.RequestedPrimaryHost) || options.SelectedLicenseId == null)
                return options;

            try
            {
                var available = await licenseResolver.GetAvailableLicensesAsync(ct);
                // The selected licence id is matched against each available licence's
                // LicenseSecret; if nothing matches, aliases is null and the options are returned
                // unchanged.
                var license = available?.FirstOrDefault(l => l.LicenseSecret == options.SelectedLicenseId);
                var aliases = license?.Addresses;
                // With zero or one alias there is nothing to choose, so no menu is shown.
                if (aliases == null || aliases.Count < 2)
                    return options;

                var menu = WizardLicenseMenuModelBuilder.BuildForAliases(license!, "Select host for this license:");
                var chosen = new LicenseSelectionWizard().Select(menu);
                return chosen == null
                    ? options
                    : options with { RequestedPrimaryHost = aliases.First(a => a.ToDisplayString() == chosen.Label).Value };
            }
            catch (Exception ex)
            {
                // Any failure in the lookup, the menu or the mapping is logged, and the tunnel
                // starts without a requested primary host.
                ConsoleHelper.WriteLine($"[CLIENT] Alias wizard skipped: {ex.Message}");
                return options;
            }
        }
    }
}
