using System.Runtime.InteropServices;
using Spectre.Console;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Commands.Settings;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientApp.Hosting;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Configuration.Managed;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Health;
using Tunnel.ClientCore.Inspection;
using Tunnel.ClientCore.Runtime;
using Tunnel.ClientCore.StateMachine;
using Tunnel.ClientCore.Supervision;

namespace Tunnel.ClientApp.Commands;

/// <summary>
/// Runs the tunnel set (tunnels.yml) until Ctrl-C: one supervised tunnel per enabled entry, each with its own bus,
/// state machine and control commands; a refusal ends only the tunnel it refuses. Entries stopped with
/// <c>xtunnel tunnel stop</c> are registered, so the server can start them, but not started. With
/// <c>XTUNNEL_REMOTE_CONFIGURATION_ENABLED=true</c> the cabinet may change a pinned tunnel's backend.
/// </summary>
internal sealed class StartCommand : AsyncCommand<StartCommandSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, StartCommandSettings settings)
    {
        var store = TunnelSetCommandSupport.OpenStore(settings);
        if (!store.Exists)
        {
            AnsiConsole.MarkupLine("[yellow]No tunnel set configured.[/]");
            AnsiConsole.MarkupLine($"[dim]Expected at {Markup.Escape(store.Path)} — create one with `xtunnel tunnel add <name> --http <port>`.[/]");
            return 1;
        }

        ManagedTunnelSetLaunch? launch = null;
        var loaded = TunnelSetCommandSupport.Guarded(store, () =>
        {
            launch = ManagedTunnelSetLaunch.Load(store.Path);
            return 0;
        });
        if (launch is null)
        {
            return loaded;
        }

        using var userStop = new CancellationTokenSource();
        ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; userStop.Cancel(); };
        // A service manager's stop (SIGTERM) ends the run as Ctrl-C does; the health endpoint's web host would otherwise hold it.
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; userStop.Cancel(); });
        Console.CancelKeyPress += cancel;
        try
        {
            return await RunAsync(launch, userStop.Token);
        }
        finally
        {
            Console.CancelKeyPress -= cancel;
        }
    }

    private static async Task<int> RunAsync(ManagedTunnelSetLaunch launch, CancellationToken userStop)
    {
        var set = launch.Set;
        var run = new TunnelRunOptions();
        using var registry = new HostTunnelRegistry(userStop);
        var tunnels = new Dictionary<string, HostTunnel>(StringComparer.OrdinalIgnoreCase);
        var health = new Dictionary<string, TunnelHealthState>(StringComparer.OrdinalIgnoreCase);
        var managed = new Dictionary<string, IManagedConfigurationSource>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in set.Tunnels)
        {
            var source = launch.ForTunnel(spec);
            var eventBus = new EventBus();
            tunnels[spec.Name] = registry.Register(new HostTunnelLaunch(spec.Name, OptionsFor(spec, set, source), HostTunnelSource.CommandLine, run)
            {
                EventBus = eventBus,
                StateMachine = new TunnelStateMachine(eventBus),
                EndsHostOnRefusal = false
            });
            health[spec.Name] = new TunnelHealthState(eventBus);
            if (source is not null)
            {
                managed[spec.Name] = source;
            }

            ConsoleHelper.WriteLine(spec.Enabled
                ? $"[START] {spec.Name} ({spec.Protocol} → {spec.Backend})"
                : $"[STOPPED] {spec.Name} is stopped and not started (`xtunnel tunnel start {spec.Name}` resumes it).");
        }

        await using var supervisor = TunnelSupervisor.FromSpec(
            set,
            spec => registry.Work(tunnels[spec.Name], run),
            HostTunnelRegistry.ShouldRetry,
            spec => tunnels[spec.Name].Options.AutoTunnelIdentity,
            registry.Wake,
            spec => () => health[spec.Name].IsHealthy,
            spec => registry.OnRetry(tunnels[spec.Name]));

        var controls = new List<IDisposable>();
        var coordinators = new List<ManagedConfigurationCoordinator>();
        try
        {
            foreach (var tunnel in tunnels.Values)
            {
                tunnel.Runner = supervisor.FindRunner(tunnel.Name)!;
                controls.Add(new TunnelControlDispatcher(supervisor, tunnel.Name, tunnel.EventBus));
                controls.Add(new StoppedTunnelIntentPoller(supervisor, tunnel.Name, tunnel.EventBus,
                    ControlPlaneIntentPoll.For(tunnel.Options), tunnel.Options.AutoTunnelIdentity,
                    line => ConsoleHelper.WriteLine(line), registry.Token));
                if (managed.TryGetValue(tunnel.Name, out var source) &&
                    launch.Bind(source, supervisor, tunnel.Name,
                        (spec, current) => registry.Work(tunnel, run, OptionsFor(spec, set, current)),
                        registry.Token, eventBus: tunnel.EventBus) is { } coordinator)
                {
                    coordinators.Add(coordinator);
                }
            }

            await using var healthEndpoint = await TunnelCommandHost.StartHealthEndpointAsync(health.Values.First(), supervisor, registry.Token);
            try
            {
                await supervisor.RunAsync(registry.Token);
            }
            catch (OperationCanceledException) when (registry.Token.IsCancellationRequested)
            {
            }

            return registry.ExitCode(userStop);
        }
        finally
        {
            foreach (var coordinator in coordinators)
            {
                await coordinator.DisposeAsync();
            }

            controls.ForEach(c => c.Dispose());
            foreach (var state in health.Values)
            {
                state.Dispose();
            }
        }
    }

    /// <summary>One tunnel's client options: its entry of the set over the set's defaults.</summary>
    internal static TunnelClientOptions OptionsFor(TunnelSpec spec, TunnelSetSpec set, IManagedConfigurationSource? managed)
    {
        var server = ServerConfigurationFactory.Create();
        var (host, port) = BackendAddress.Parse(spec.Backend, spec.Protocol, spec.TcpPort);
        return new TunnelClientOptions(
            set.Defaults?.TunnelHost ?? server.TunnelServerHost,
            set.Defaults?.TunnelPort ?? server.TunnelServerPort,
            host,
            port,
            false,
            12004,
            TimeSpan.FromSeconds(10),
            4,
            spec.CircuitBreaker,
            spec.Protocol,
            null,
            InspectLevel: InspectLevel.Meta,
            Monitor: false,
            SelectedLicenseId: string.IsNullOrWhiteSpace(spec.License) ? set.Defaults?.License : spec.License,
            ForceReconnect: false,
            OutputMode: OutputMode.Human,
            IpAllowlist: spec.Allow is { Count: > 0 } ? spec.Allow : null,
            RequestedPrimaryHost: spec.Domain,
            InsecureTls: DevTls.InsecureFromEnvironment(),
            LicenseCacheDirectory: null,
            RequestedTunnelId: spec.TunnelId,
            AutoTunnel: CliAutoTunnel.ForTarget(spec.Name, spec.Protocol, host, port),
            LicenseKeyStore: CliAutoTunnel.LicenseKeys)
        {
            MaxConcurrentTcpConnections = spec.MaxConcurrentTcpConnections,
            ManagedConfiguration = managed
        };
    }
}
