/*
 * Keeps a live picture of the local tunnel's health by listening to two event types on the event
 * bus, and answers /health from the fields those handlers set. The constructor stamps the start
 * time and subscribes both handlers. Each handler updates its fields and the last-event time
 * through the injected clock. Snapshot reads all of them at one instant and derives health,
 * readiness and the two ages. Dispose drops the subscriptions, so after that only the ages keep
 * changing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Tunnel.ClientCore.Diagnostics;
using Tunnel.ClientCore.Events;

namespace Tunnel.ClientCore.Health;

/// <summary>
/// Folds the node's lifecycle events into the live health of this node's
/// tunnel for the /health endpoint.
///
/// This observes the event bus; it does not own, reconnect, or change
/// anything. Event → health mapping:
///
///   TunnelStateChanged                   → State; Connected records the last connected time
///   PublicEndpointAssigned               → Ready on the first; PublicUrl and SessionId
///   _currentState ∈ {Connected, Degraded}  → healthy
///
/// A Degraded tunnel is still reachable, so it is still healthy. A
/// Reconnecting tunnel stays healthy while its last connection lies inside
/// the flap grace, so a transient reconnect does not flap a load balancer.
/// </summary>
public sealed class TunnelHealthState : IDisposable
{
    /// <summary>A transient reconnect must not unhealthy-flap a load balancer.</summary>
    public static readonly TimeSpan HealthFlapGrace = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Holds the subscription handles so Dispose can release them; the constructor adds exactly
    /// two.
    /// </summary>
    private readonly List<IDisposable> _subscriptions = new();
    private readonly TimeSpan _flapGrace;
    /// <summary>
    /// Every timestamp goes through this clock, including the flap-grace check in IsHealthy, so
    /// tests can move time.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    private readonly DateTimeOffset _startedAt;
    /// <summary>
    /// Invoked on every Snapshot, so identity is read fresh; when it is null or returns null,
    /// NodeId and IdentitySource are reported as null.
    /// </summary>
    private readonly Func<(string NodeId, string IdentitySource)?>? _identity;
    /// <summary>
    /// Set by the first endpoint assignment and never cleared, so readiness never reverts once
    /// reached.
    /// </summary>
    private DateTimeOffset? _readyAtUtc;
    /// <summary>
    /// Set only on Connected and never cleared, so Reconnecting is judged against the most recent
    /// connection; a tunnel that never connected is unhealthy while Reconnecting.
    /// </summary>
    private DateTimeOffset? _lastConnectedAt;
    private TunnelState _currentState = TunnelState.Disconnected;
    /// <summary>
    /// Guid.Empty means no endpoint has been assigned yet, and Snapshot reports it as a null
    /// SessionId.
    /// </summary>
    private Guid _sessionId = Guid.Empty;
    private string? _publicUrl;
    private DateTimeOffset _lastEventUtc;

    public TunnelHealthState(
        IEventBus eventBus,
        Func<(string NodeId, string IdentitySource)?>? identity = null)
        : this(eventBus, HealthFlapGrace, () => DateTimeOffset.UtcNow, identity)
    {
    }

    internal TunnelHealthState(
        IEventBus eventBus,
        TimeSpan flapGrace,
        Func<DateTimeOffset> now,
        Func<(string NodeId, string IdentitySource)?>? identity = null)
    {
        ArgumentNullException.ThrowIfNull(eventBus);
        _flapGrace = flapGrace;
        _now = now ?? throw new ArgumentNullException(nameof(now));
        _identity = identity;

        // Uptime and last-event age start from the same instant, so before any event
        // LastEventAgoSeconds equals UptimeSeconds.
        _startedAt = _now();
        _lastEventUtc = _startedAt;

        _subscriptions.Add(eventBus.Subscribe<TunnelStateChanged>(OnStateChanged));
        _subscriptions.Add(eventBus.Subscribe<PublicEndpointAssigned>(OnEndpointAssigned));
    }

    private Task OnStateChanged(TunnelStateChanged e)
    {
        // Every new state is stored, Reconnecting included; only Connected refreshes the time the
        // flap grace is measured from.
        _currentState = e.NewState;
        var now = _now();
        if (e.NewState == TunnelState.Connected)
        {
            // With the default 30 s grace: Connected at t=0, then Reconnecting at t=5, stays
            // healthy until t=30 and turns unhealthy at t=30, because the comparison is strict.
            _lastConnectedAt = now;
        }

        _lastEventUtc = now;
        return Task.CompletedTask;
    }

    private Task OnEndpointAssigned(PublicEndpointAssigned e)
    {
        _sessionId = e.SessionId;
        // PublicUrl wins; otherwise the TCP host and port are joined, so host "edge" and port
        // 40001 give "edge:40001"; with neither, an earlier URL is cleared to null.
        _publicUrl = e.PublicUrl ?? (e.PublicTcpHost is null ? null : $"{e.PublicTcpHost}:{e.PublicTcpPort}");
        var now = _now();
        _readyAtUtc ??= now;
        _lastEventUtc = now;
        return Task.CompletedTask;
    }

    /// <summary>True once the control plane granted and assigned a public endpoint.</summary>
    public bool IsReady => _readyAtUtc.HasValue;

    /// <summary>
    /// True when the tunnel is Connected or Degraded, or Reconnecting while
    /// its last connection is still inside the flap grace.
    /// </summary>
    public bool IsHealthy =>
        this._currentState == TunnelState.Connected ||
        this._currentState == TunnelState.Degraded ||
        (this._currentState == TunnelState.Reconnecting &&
         this._lastConnectedAt is { } lc &&
         this._now() - lc < this._flapGrace);

    /// <summary>The current health snapshot served by /health.</summary>
    public HealthSnapshot Snapshot()
    {
        // Read once so both ages share one instant; the casts truncate, so 59.9 s reports 59.
        var now = _now();
        var identity = _identity?.Invoke();
        return new HealthSnapshot(
            Status: IsHealthy ? "healthy" : "unhealthy",
            Version: ClientReleaseInfo.Version,
            Ready: IsReady,
            State: _currentState.ToString(),
            SessionId: _sessionId == Guid.Empty ? null : _sessionId.ToString(),
            PublicUrl: _publicUrl,
            NodeId: identity?.NodeId,
            IdentitySource: identity?.IdentitySource,
            UptimeSeconds: (long)(now - _startedAt).TotalSeconds,
            LastEventAgoSeconds: (long)(now - _lastEventUtc).TotalSeconds);
    }

    public void Dispose()
    {
        // Disposing each handle ends that subscription; clearing the list makes a second Dispose a
        // no-op.
        foreach (var s in _subscriptions)
        {
            s.Dispose();
        }

        _subscriptions.Clear();
    }
}

/// <summary>
/// The /health payload.
/// </summary>
public sealed record HealthSnapshot(
    string Status,
    string Version,
    bool Ready,
    string State,
    string? SessionId,
    string? PublicUrl,
    string? NodeId,
    string? IdentitySource,
    long UptimeSeconds,
    long LastEventAgoSeconds);
