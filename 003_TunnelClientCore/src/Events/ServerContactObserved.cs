namespace Tunnel.ClientCore.Events;

/// <summary>
/// Emitted by the connection driver when a frame is received from the
/// server. This is the freshness signal used to track server liveness
/// independently of log verbosity.
/// </summary>
public sealed record ServerContactObserved : TunnelEvent
{
    /// <summary>
    /// UTC timestamp at which the inbound frame was received.
    /// </summary>
    public required DateTimeOffset LastContactUtc { get; init; }

    /// <summary>
    /// Configured server-silence threshold after which the stream is
    /// considered stale.
    /// </summary>
    public required TimeSpan SilenceThreshold { get; init; }
}
