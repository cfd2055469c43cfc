namespace Tunnel.ClientCore.Events;

/// <summary>
/// Emitted by the client-side connection driver when a TCP stream closes.
/// </summary>
public sealed record TcpStreamCompletedMeta : TunnelEvent
{
    /// <summary>
    /// Client-local identifier for the completed TCP stream.
    /// </summary>
    public required Guid StreamId { get; init; }

    /// <summary>
    /// Total stream duration in milliseconds.
    /// </summary>
    public required long DurationMs { get; init; }

    /// <summary>
    /// Bytes received from the public side and forwarded into the backend.
    /// </summary>
    public required long BytesIn { get; init; }

    /// <summary>
    /// Bytes sent from the backend back to the public side.
    /// </summary>
    public required long BytesOut { get; init; }
}
