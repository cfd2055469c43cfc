namespace Tunnel.ClientCore.ViewModel;

/// <summary>
/// GUI-friendly live TCP stream metadata (uses <see cref="TimeSpan"/> for duration).
/// </summary>
public sealed record LiveStreamRow
{
    /// <summary>
    /// Unique multiplex <c>stream_id</c> for the current or most recent completed leg.
    /// </summary>
    public required Guid StreamId { get; init; }

    /// <summary>
    /// UTC wall-clock time when the stream was first recorded in <see cref="TunnelStatusSnapshot"/> (TCP stream start time where known).
    /// </summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>
    /// Backend destination (for example <c>127.0.0.1:3389</c>) when known from <see cref="Tunnel.ClientCore.Events.TcpStreamStarted"/>.
    /// </summary>
    public string? BackendLabel { get; init; }

    /// <summary>
    /// True while bytes are still flowing for this leg of the stream.
    /// </summary>
    public bool IsActive { get; init; } = true;

    /// <summary>
    /// When stopped, duration wall-clock milliseconds; otherwise null.
    /// </summary>
    public long? DurationMs { get; init; }

    /// <summary>
    /// When stopped, response payload bytes to the client; otherwise null.
    /// </summary>
    public long? BytesIn { get; init; }

    /// <summary>
    /// When stopped, request payload bytes from the client; otherwise null.
    /// </summary>
    public long? BytesOut { get; init; }
}
