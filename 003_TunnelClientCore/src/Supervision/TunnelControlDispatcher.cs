/*
 * Answers stop, start and version-snapshot events for one named tunnel, each inside one shared
 * async gate. Every event first passes a versions check against a map keyed by tunnel and licence
 * id. A rejected event is completed with the reason "stale-or-unconfirmed-intent". An accepted
 * stop or start is applied through the supervisor, and its result is mapped to a
 * ControlDispatchOutcome carrying the tunnel's reported state. Because all three handlers share
 * the gate and the map, a snapshot cannot undo a newer command.
 */
using Tunnel.ClientCore.Events;

namespace Tunnel.ClientCore.Supervision;

/// <summary>
/// Serves <see cref="StopRequested"/> and <see cref="StartRequested"/> for ONE supervised
/// tunnel — the intent transport.
/// </summary>
/// <remarks>
/// A host answers three messages, and start/stop were the missing two. The
/// <b>single-coordinator</b> discipline is preserved by construction — the whole
/// answer goes through <see cref="TunnelSupervisor.StopTunnelAsync"/> /
/// <see cref="TunnelSupervisor.StartTunnel"/>, so the intent coordinator's desired state, the
/// hold and the reconnect loop are exactly the existing ones, and nothing here opens a third
/// consumer or a second connection.
/// </remarks>
public sealed class TunnelControlDispatcher : IDisposable
{
    private readonly TunnelSupervisor _supervisor;
    private readonly string _tunnelName;
    private bool _disposed;
    private readonly List<IDisposable> _subscriptions = [];

    // The whole acceptance closure — versions check AND the outcome that reads the desired state —
    // runs under this gate, so a newer pair cannot slip between check and effect.
    private readonly SemaphoreSlim _intentGate = new(1, 1);
    /// <summary>
    /// Holds the highest accepted version per tunnel and licence pair, with the state it was
    /// accepted for (null for a state-less snapshot).
    /// </summary>
    private readonly Dictionary<(Guid TunnelId, Guid LicenseId), (long Version, string? State)> _versions = new();

    public TunnelControlDispatcher(
        TunnelSupervisor supervisor,
        string tunnelName,
        IEventBus eventBus)
    {
        _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
        ArgumentNullException.ThrowIfNull(eventBus);
        _tunnelName = string.IsNullOrWhiteSpace(tunnelName)
            ? throw new ArgumentException("A dispatcher must be bound to a tunnel name.", nameof(tunnelName))
            : tunnelName.Trim();

        // Async so a handler reports what it DID back through its request — the status the
        // server reads back is why StopRequested carries a TCS at all.
        _subscriptions.Add(eventBus.Subscribe<StopRequested>(OnStopAsync));
        _subscriptions.Add(eventBus.Subscribe<StartRequested>(OnStartAsync));
        _subscriptions.Add(eventBus.Subscribe<IntentVersionSnapshot>(OnSnapshotAsync));
    }

    public string TunnelName => _tunnelName;

    private async Task OnStopAsync(StopRequested request)
    {
        await _intentGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // On rejection the overload below has already completed the request, so returning here
            // must not complete it again.
            if (!AcceptVersion(request, "stopped"))
            {
                return;
            }
            var outcome = await _supervisor.StopTunnelAsync(_tunnelName).ConfigureAwait(false);
            request.Complete(Describe(outcome));
        }
        catch (Exception ex)
        {
            // Any failure is still reported back through the request, so the waiter on Dispatched
            // always gets an answer instead of hanging.
            request.Complete(ControlDispatchOutcome.Rejected(Reported(), ex.Message));
        }
        finally
        {
            _intentGate.Release();
        }
    }

    private async Task OnStartAsync(StartRequested request)
    {
        await _intentGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // The versions check and the outcome that READS the desired state are one atomic unit:
            // start-at-4 publishes, a stop-at-5 lands, and this start must not then resurrect its
            // command id through a second dedup row. Serialising under the gate closes it.
            if (!AcceptVersion(request, "running"))
            {
                return;
            }
            // Starts synchronously inside the gate, so a stop waiting on the gate cannot run
            // between the check and the start.
            request.Complete(Describe(_supervisor.StartTunnel(_tunnelName)));
        }
        catch (Exception ex)
        {
            request.Complete(ControlDispatchOutcome.Rejected(Reported(), ex.Message));
        }
        finally
        {
            _intentGate.Release();
        }
    }

    /// <summary>
    /// A subscription snapshot passes through the SAME versions check and outcomes as the tunnel's own
    /// control commands, so a snapshot can never override a newer command or authorise a hold a
    /// command may not.
    /// </summary>
    private async Task OnSnapshotAsync(IntentVersionSnapshot snapshot)
    {
        await _intentGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // An unknown DesiredState is rejected before the map is touched. Snapshots always
            // require a version, so a null version is refused.
            snapshot.Complete(snapshot.DesiredState is "running" or "stopped" or null && AcceptVersion(
                snapshot.TunnelId, snapshot.LicenseId, snapshot.IntentVersion, snapshot.DesiredState,
                required: true));
        }
        finally
        {
            _intentGate.Release();
        }
    }

    /// <summary>
    /// Gates a tunnel's own control command against the shared versions map and its desired state.
    /// Call under <see cref="_intentGate"/>.
    /// </summary>
    private bool AcceptVersion(ControlCommandRequested request, string state)
    {
        // The last argument lets an unversioned command pass only when the request does not
        // require a version.
        if (AcceptVersion(request.TunnelId, request.LicenseId, request.IntentVersion, state, request.RequireIntentVersion))
        {
            return true;
        }
        request.Complete(ControlDispatchOutcome.Rejected(Reported(), "stale-or-unconfirmed-intent"));
        return false;
    }

    private bool AcceptVersion(Guid tunnel, Guid license, long? version, string? state, bool required)
    {
        if (version is null)
        {
            // An unversioned command passes only while no version has ever been recorded for the
            // pair; one accepted versioned intent shuts out every later unversioned one.
            return !required && !_versions.ContainsKey((tunnel, license));
        }

        // Empty ids or a non-positive version are refused outright and never written to the map.
        if (tunnel == Guid.Empty || license == Guid.Empty || version <= 0L)
        {
            return false;
        }

        var key = (tunnel, license);
        if (_versions.TryGetValue(key, out var recorded))
        {
            // For example, if the map holds (5, "stopped"), a start at 4 is refused, and a start
            // at 5 is refused because it names a different state for the same version.
            if (version < recorded.Version ||
                (version == recorded.Version && recorded.State is not null && state is not null && state != recorded.State))
            {
                return false;
            }
            // A state-less snapshot at the same version is accepted without overwriting the
            // recorded state.
            if (version == recorded.Version && state is null)
            {
                return true;
            }
        }

        // Reached for a new pair, a higher version, or the same version with the same or a newly
        // set state. A stop at 6 over (5, "running") becomes (6, "stopped").
        _versions[key] = (version.Value, state);
        return true;
    }

    private string Reported() => _supervisor.ReportedStateOf(_tunnelName);

    /// <summary>
    /// The reported state is read after the supervisor call, so it reflects the result of that
    /// call.
    /// </summary>
    private ControlDispatchOutcome Describe(TunnelControlOutcome outcome) => outcome switch
    {
        TunnelControlOutcome.Applied => ControlDispatchOutcome.Applied(Reported()),
        TunnelControlOutcome.AlreadyInState => ControlDispatchOutcome.AlreadyInState(Reported()),
        TunnelControlOutcome.UnknownTunnel => ControlDispatchOutcome.Rejected(
            Reported(), $"no supervised tunnel named '{_tunnelName}' in this process"),
        TunnelControlOutcome.SupervisorNotRunning => ControlDispatchOutcome.Rejected(
            Reported(), "the supervisor is not running, so there is nothing to start under"),
        // An unknown member can never masquerade as a known status.
        _ => ControlDispatchOutcome.Rejected(Reported(), $"unmapped outcome '{outcome}'")
    };

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Unsubscribing ends delivery of all three event kinds to this dispatcher, which also
        // removes it from the poller's subscriber count.
        foreach (var subscription in _subscriptions)
        {
            subscription.Dispose();
        }
        _subscriptions.Clear();
    }
}
