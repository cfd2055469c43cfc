using Tunnel.ClientApp.Diagnostics;
using Tunnel.ClientApp.Safety;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Exceptions;
using Tunnel.ClientCore.Reconnect;
using Tunnel.ClientCore.Runtime;
using Tunnel.ClientCore.StateMachine;
using Tunnel.ClientCore.Supervision;

namespace Tunnel.ClientApp.Hosting;

/// <summary>
/// The tunnels one CLI process hosts. It turns each <see cref="HostTunnelLaunch"/> into a <see cref="HostTunnel"/>
/// and gives it its supervised work: one <see cref="TunnelClient"/> session per attempt, retried by the reconnect
/// loop as <see cref="ReconnectRetryPolicy"/> says, woken by the shared wake signal, probed once per process for a
/// blocked tunnel port after a network-level failure, and recording the licence and limit refusals that end it.
/// A refusal from a tunnel whose launch <see cref="HostTunnelLaunch.EndsHostOnRefusal"/> stops the whole host.
/// </summary>
internal sealed class HostTunnelRegistry : IDisposable
{
    private readonly List<HostTunnel> _tunnels = new();
    private readonly DpiProbeRunner _dpiProbe = new();
    private readonly CancellationTokenSource _host;
    private readonly WakeDetectorSignalSource _wake = new();

    public HostTunnelRegistry(CancellationToken hostToken)
    {
        _host = CancellationTokenSource.CreateLinkedTokenSource(hostToken);
        _wake.Start();
    }

    /// <summary>Cancelled on shutdown, or when a refusal ends the host.</summary>
    public CancellationToken Token => _host.Token;

    public IWakeSignalSource Wake => _wake;

    public IReadOnlyList<HostTunnel> Tunnels => _tunnels;

    public static bool ShouldRetry(Exception ex) => Tunnel.ClientCore.Reconnect.ReconnectRetryPolicy.ShouldRetry(ex);

    public HostTunnel Register(HostTunnelLaunch launch)
    {
        var eventBus = launch.EventBus ?? new EventBus();
        var tunnel = new HostTunnel(launch, launch.Name, eventBus, launch.StateMachine ?? new TunnelStateMachine(eventBus));
        _tunnels.Add(tunnel);
        return tunnel;
    }

    /// <summary>The single-launch runner: the tunnel's work under the reconnect loop.</summary>
    public TunnelRunner CreateRunner(HostTunnel tunnel, TunnelRunOptions run, Func<bool>? readinessProbe = null) =>
        tunnel.Runner = new TunnelRunner(
            tunnel.Name,
            Work(tunnel, run),
            ShouldRetry,
            _wake,
            readinessProbe,
            OnRetry(tunnel),
            enabled: true,
            leaseHolder: tunnel.Options.AutoTunnelIdentity);

    /// <summary>The tunnel's work: one client per run of its runner, one session per attempt, bound to the tunnel's
    /// own bus and state machine. A managed tunnel whose configuration the cabinet changed runs on
    /// <paramref name="options"/> instead of its launch's.</summary>
    public Func<CancellationToken, Task> Work(HostTunnel tunnel, TunnelRunOptions run, TunnelClientOptions? options = null)
    {
        TunnelClient? client = null;
        Guid? clientRun = null;
        return async ct =>
        {
            var runId = TunnelWorkExecution.CurrentRunId;
            if (client is null || clientRun != runId)
            {
                client?.Dispose();
                client = new TunnelClient(
                    ManagedRunContext.Capture(options ?? tunnel.Options),
                    eventBus: tunnel.EventBus,
                    stateMachine: tunnel.StateMachine,
                    licenseSelector: run.LicenseSelector,
                    backendReadTimeout: run.BackendReadTimeout,
                    wakeSignal: _wake);
                clientRun = runId;
            }

            await RunSessionAsync(tunnel, client, ct).ConfigureAwait(false);
        };
    }

    private async Task RunSessionAsync(HostTunnel tunnel, TunnelClient client, CancellationToken ct)
    {
        using var endpoint = tunnel.EventBus.Subscribe<PublicEndpointAssigned>(e =>
        {
            tunnel.Address = e.PublicUrl ?? (e.PublicTcpHost is null ? null : $"{e.PublicTcpHost}:{e.PublicTcpPort}");
            tunnel.RecordBoundTunnelId(e.TunnelId ?? client.TunnelId);
            return Task.CompletedTask;
        });
        try
        {
            await client.StartAsync(ct).ConfigureAwait(false);
        }
        catch (LicenceRefusedException ex)
        {
            tunnel.LicenceRefusal = ex;
            Refused(tunnel, ex);
            throw;
        }
        catch (TunnelLimitReachedException ex)
        {
            tunnel.LimitRefusal = ex;
            Refused(tunnel, ex);
            throw;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested && !ShouldRetry(ex))
        {
            tunnel.Failure = ex;
            tunnel.StateMachine.TransitionTo(TunnelState.Faulted, ex.Message);
            tunnel.RaiseFailed(ex);
            throw;
        }
    }

    /// <summary>Before each retry: the tunnel reports Reconnecting, and the first network-level failure of the
    /// process is classified by the DPI probe.</summary>
    public Func<RetryAttempt, ValueTask> OnRetry(HostTunnel tunnel) => async attempt =>
    {
        tunnel.StateMachine.TransitionTo(TunnelState.Reconnecting, attempt.Exception.Message);
        ConsoleHelper.WriteLine($"[CLIENT] {tunnel.Name}: {attempt.Exception.Message} — retrying in {attempt.Delay.TotalSeconds:F0}s (attempt {attempt.AttemptNumber})");
        if (DpiBlockDetector.IsNetworkLevel(attempt.Exception))
        {
            await _dpiProbe.RunOnceAsync(tunnel.Options.TunnelServerHost, tunnel.Options.TunnelServerPort,
                attempt.Exception, tunnel.EventBus, Token).ConfigureAwait(false);
        }
    };

    private void Refused(HostTunnel tunnel, Exception refusal)
    {
        tunnel.StateMachine.TransitionTo(TunnelState.Faulted, refusal.Message);
        if (refusal is TunnelException { IsRetryable: true } && !tunnel.EndsHostOnRefusal)
        {
            return;
        }

        tunnel.Failure = refusal;
        tunnel.RaiseFailed(refusal);
        if (tunnel.EndsHostOnRefusal)
        {
            _host.Cancel();
        }
    }

    /// <summary>The process exit code once the host has ended: 1 when a tunnel was refused or failed, 130 when
    /// the user stopped it, 0 otherwise.</summary>
    public int ExitCode(CancellationToken userStop)
    {
        foreach (var tunnel in _tunnels.Where(t => t.Failure is not null))
        {
            SafetyConsole.Emit(ConsoleColor.Red, tunnel.LicenceRefusal is not null || tunnel.LimitRefusal is not null ? "REFUSED" : "ERROR",
                $"{tunnel.Name}: {tunnel.Failure!.Message}");
        }

        var started = _tunnels.Where(t => t.Runner is { Enabled: true }).ToList();
        if (started.Count > 0 && started.All(t => t.Failure is not null))
        {
            return 1;
        }

        return userStop.IsCancellationRequested ? 130 : 0;
    }

    public void Dispose()
    {
        _wake.Stop();
        _wake.Dispose();
        _host.Dispose();
    }
}
