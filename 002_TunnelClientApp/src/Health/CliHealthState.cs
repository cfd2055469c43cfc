using Tunnel.ClientCore.Events;

namespace Tunnel.ClientApp.Health;

/// <summary>
/// In-memory readiness tracker for the CLI xtunnel.exe
/// process. Subscribes to the same event-bus events that the legacy
/// Tunnel.ClientService publishes (status + assigned-route) so that the CLI's
/// out-of-process health probes see equivalent signals. A CLI consumer on a
/// host that doesn't support the Windows Service wrapper gets exactly the
/// same readiness contract — V1 is CLI-first.
///
/// <para>
/// The state transitions:
/// <list type="bullet">
///   <item>Subscribes to <see cref="TunnelStateChanged"/> → updates the
///         current tunnel state and the last time it was Connected.</item>
///   <item>Subscribes to <see cref="PublicEndpointAssigned"/> → sets
///         <see cref="IsReady"/> to true for the life of the CLI
///         process, so readiness remains true even if the tunnel drops
///         and is reconnected (consistent with v2.6.9/v1.0.0 ClientService
///         behavior).</item>
/// </list>
/// </para>
///
/// <para>
/// Readiness is deliberately sticky. A brief reconnect must NOT flap the
/// liveness probe on the health endpoint.
/// </para>
/// </summary>
internal sealed class CliHealthState : IDisposable
{
    // Flap-grace window and clock are constructor-injected for tests.
    private readonly TimeSpan _flapGrace;
    private readonly Func<DateTimeOffset> _now;
    private readonly DateTimeOffset _startedAt;
    private DateTimeOffset? _readyAtUtc;
    private DateTimeOffset? _lastConnectedAt;
    private TunnelState _currentState;
    private Guid _sessionId;
    private string? _publicUrl;

    /// <summary>
    /// Default Reconnecting-state grace window. Mirrors the
    /// <c>TunnelService.HealthFlapGrace = 30 s</c> convention (see
    /// <c>src/Tunnel.ClientService/TunnelService.cs:44-72</c>) so both the
    /// legacy client-service and the CLI surface the same readiness
    /// contract. During the reconnecting window <c>/health/ready</c>
    /// continues to return 200 — tolerant-advisory during brief tunnel
    /// drops (connection-drop resilience).
    /// </summary>
    public static readonly TimeSpan HealthFlapGrace = TimeSpan.FromSeconds(30);

    /// <summary>Initializes a new instance of the <see cref="CliHealthState"/> class.</summary>
    /// <param name="eventBus">Event source driving the readiness signals.</param>
    public CliHealthState(IEventBus eventBus)
        : this(eventBus, HealthFlapGrace, static () => DateTimeOffset.UtcNow) { }

    /// <summary>
    /// Test-friendly ctor that overrides the flap-grace window and the
    /// wall clock. Tests drive the sticky-flap assertion deterministically
    /// without actually sleeping for 30+ seconds.
    /// </summary>
    internal CliHealthState(IEventBus eventBus, TimeSpan flapGrace, Func<DateTimeOffset> now)
    {
        ArgumentNullException.ThrowIfNull(eventBus);
        _flapGrace = flapGrace;
        _now = now ?? throw new ArgumentNullException(nameof(now));
        _startedAt = _now();
        _subscriptions.Add(eventBus.Subscribe<TunnelStateChanged>(OnStateChanged));
        _subscriptions.Add(eventBus.Subscribe<PublicEndpointAssigned>(OnEndpointAssigned));
    }

    private readonly List<IDisposable> _subscriptions = new();

    private Task OnStateChanged(TunnelStateChanged e)
    {
        _currentState = e.NewState;
        if (e.NewState == TunnelState.Connected)
        {
            _lastConnectedAt = _now();
        }
        return Task.CompletedTask;
    }

    private Task OnEndpointAssigned(PublicEndpointAssigned e)
    {
        _sessionId = e.SessionId;
        _publicUrl = e.PublicUrl ?? (e.PublicTcpHost is null ? null : $"{e.PublicTcpHost}:{e.PublicTcpPort}");
        // Sticky: first endpoint publish flips readiness to true and stays.
        _readyAtUtc ??= _now();
        return Task.CompletedTask;
    }

    /// <summary>True once any public endpoint has been assigned in this process's lifetime.</summary>
    public bool IsReady => _readyAtUtc is not null;

    /// <summary>
    /// True iff the current state is <see cref="TunnelState.Connected"/>,
    /// OR (state is <see cref="TunnelState.Reconnecting"/> AND the tunnel
    /// reported Connected within <see cref="HealthFlapGrace"/>). Tolerant-
    /// advisory during brief drops aligns with
    /// connection-drop resilience. Mirrors the
    /// <c>TunnelService.IsHealthy</c> shape verbatim at
    /// <c>src/Tunnel.ClientService/TunnelService.cs:78-95</c>.
    /// </summary>
    public bool IsHealthy =>
        _currentState == TunnelState.Connected
        || (_currentState == TunnelState.Reconnecting && _lastConnectedAt is { } last && (_now() - last) < _flapGrace);

    /// <summary>Snapshot of the current state suitable for the /health/ready JSON body.</summary>
    public CliHealthSnapshot Snapshot() => new(
        Status: IsHealthy ? "healthy" : "unhealthy",
        Ready: IsReady,
        State: _currentState.ToString(),
        SessionId: _sessionId == Guid.Empty ? null : _sessionId.ToString(),
        PublicUrl: _publicUrl,
        UptimeSeconds: (long)(_now() - _startedAt).TotalSeconds);

    /// <summary>Unsubscribes from the event bus. The host wires this into its DisposeAsync chain.</summary>
    public void Dispose()
    {
        foreach (var s in _subscriptions) s.Dispose();
        _subscriptions.Clear();
    }
}

/// <summary>
/// Serialised form of <see cref="CliHealthState.Snapshot"/>. Shape matches
/// the legacy ClientService <c>/health/ready</c> body so a single health-
/// probe consumer works against both.
/// </summary>
internal sealed record CliHealthSnapshot(
    string Status,
    bool Ready,
    string State,
    string? SessionId,
    string? PublicUrl,
    long UptimeSeconds);
