namespace Tunnel.ClientCore.Telemetry;

/// <summary>
/// Point-in-time copy of a session's counters.
/// </summary>
public sealed record TunnelMetricsSnapshot
{
    public Guid? SessionId { get; init; }
    public TimeSpan Uptime { get; init; }
    public int ActiveStreams { get; init; }
    public long StreamsCreated { get; init; }
    public long StreamsClosed { get; init; }
    public long StreamsCompleted { get; init; }
    public long StreamsCancelled { get; init; }
    public long StreamsFailed { get; init; }
    public long FramesReceived { get; init; }
    public long BytesReceived { get; init; }
    public DateTimeOffset? LastPongAt { get; init; }
    public string? LastError { get; init; }
}
