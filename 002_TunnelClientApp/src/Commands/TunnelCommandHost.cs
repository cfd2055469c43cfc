using System.Runtime.InteropServices;
using Spectre.Console;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientApp.Health;
using Tunnel.ClientApp.Hosting;
using Tunnel.ClientApp.Inspection;
using Tunnel.ClientApp.Licensing;
using Tunnel.ClientApp.Rendering;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Health;
using Tunnel.ClientCore.Runtime;
using Tunnel.ClientCore.StateMachine;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.ViewModel;

namespace Tunnel.ClientApp.Commands;

/// <summary>
/// Runs one tunnel from the command line until Ctrl-C or a refusal ends it: its event bus and state machine, the
/// supervised <see cref="TunnelClient"/> session (<see cref="HostTunnelRegistry"/>), the control commands of the
/// server (<see cref="TunnelControlDispatcher"/>, <see cref="StoppedTunnelIntentPoller"/>), the console or the
/// <c>--monitor</c> display, the health endpoint and the inspector history.
/// </summary>
internal static class TunnelCommandHost
{
    /// <summary>Runs the tunnel and returns the process exit code (see <see cref="HostTunnelRegistry.ExitCode"/>).</summary>
    /// <param name="quiet">True when the <c>--monitor</c> display owns the terminal: the log goes to the display only.
    /// Otherwise the log goes to the console, to stderr with <c>--output-mode plain</c>, as JSON lines with
    /// <c>--log-format json</c>.</param>
    public static async Task<int> RunAsync(
        TunnelClientOptions options,
        bool quiet,
        string logFormat,
        int history,
        int? backendTimeout = null,
        Func<TunnelClientOptions, LicenseResolver, CancellationToken, Task<TunnelClientOptions>>? preSelect = null,
        string? name = null,
        CancellationToken ct = default)
    {
        using var userStop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; userStop.Cancel(); };
        // A service manager's stop (SIGTERM) ends the run as Ctrl-C does; the health endpoint's web host would otherwise hold it.
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal => { signal.Cancel = true; userStop.Cancel(); });
        Console.CancelKeyPress += cancel;
        var (wasQuiet, wasStandardError, wasJson) = (ConsoleHelper.Quiet, ConsoleHelper.UseStandardError, ConsoleHelper.Json);
        ConsoleHelper.Quiet = quiet;
        ConsoleHelper.UseStandardError = options.OutputMode == OutputMode.Plain;
        ConsoleHelper.Json = string.Equals(logFormat, "json", StringComparison.OrdinalIgnoreCase);
        try
        {
            if (preSelect is not null)
            {
                options = await preSelect(options, new LicenseResolver(options), userStop.Token);
            }

            // While the monitor owns the terminal the client prompts for nothing (the licence is chosen for it).
            options = options with { SuppressConsoleOutput = quiet };
            var tunnelName = name ?? $"{options.Protocol.ToString().ToLowerInvariant()}:{options.BackendHost}:{options.BackendPort}";
            var eventBus = new EventBus();
            var launch = new HostTunnelLaunch(tunnelName, options, HostTunnelSource.CommandLine,
                new TunnelRunOptions(
                    backendTimeout is { } seconds ? TimeSpan.FromSeconds(seconds) : null,
                    new InteractiveLicenseSelector(options.RequestedTunnelId)))
            {
                EventBus = eventBus,
                StateMachine = new TunnelStateMachine(eventBus),
                EndsHostOnRefusal = true
            };

            using var registry = new HostTunnelRegistry(userStop.Token);
            var tunnel = registry.Register(launch);
            using var health = new TunnelHealthState(tunnel.EventBus);
            var runner = registry.CreateRunner(tunnel, launch.RunOptions, () => health.IsHealthy);
            await using var supervisor = new TunnelSupervisor([runner]);
            using var dispatcher = new TunnelControlDispatcher(supervisor, tunnelName, tunnel.EventBus);
            using var poller = new StoppedTunnelIntentPoller(supervisor, tunnelName, tunnel.EventBus,
                ControlPlaneIntentPoll.For(options), options.AutoTunnelIdentity, line => ConsoleHelper.WriteLine(line), registry.Token);
            await using var healthEndpoint = await StartHealthEndpointAsync(health, null, registry.Token);
            using var recorder = InspectorHistoryRecorder.TryCreate(tunnel.EventBus, options.InspectLevel,
                () => name ?? tunnel.TunnelId?.ToString() ?? string.Empty);

            var monitor = quiet
                ? new SpectreTunnelTuiRenderer(new TunnelStatusAggregator(tunnel.StateMachine, tunnel.EventBus, options), AnsiConsole.Console, history)
                : null;
            monitor?.Start();
            try
            {
                await supervisor.RunAsync(registry.Token);
            }
            catch (OperationCanceledException) when (registry.Token.IsCancellationRequested)
            {
            }
            finally
            {
                monitor?.Stop();
                monitor?.Dispose();
            }

            return registry.ExitCode(userStop.Token);
        }
        catch (OperationCanceledException) when (userStop.IsCancellationRequested)
        {
            return 130;
        }
        finally
        {
            Console.CancelKeyPress -= cancel;
            (ConsoleHelper.Quiet, ConsoleHelper.UseStandardError, ConsoleHelper.Json) = (wasQuiet, wasStandardError, wasJson);
        }
    }

    /// <summary>The opt-in loopback health endpoint (<c>XTUNNEL_HEALTH_PORT</c>). A port that cannot be bound is
    /// reported and the tunnel keeps running without it.</summary>
    internal static async Task<CliHealthEndpointHost?> StartHealthEndpointAsync(TunnelHealthState state, IMultiTunnelReadiness? tunnels, CancellationToken ct)
    {
        try
        {
            return await CliHealthEndpointHost.TryStartAsync(state, tunnels, ct);
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or InvalidOperationException)
        {
            ConsoleHelper.WriteLine($"[HEALTH] Health endpoint not started: {ex.Message}");
            return null;
        }
    }
}
