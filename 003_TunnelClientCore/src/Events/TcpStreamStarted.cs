namespace Tunnel.ClientCore.Events;

/// <summary>
/// Emitted by the client-side connection driver when the remote server asks
/// the client to open a new local TCP stream to the backend target.
/// </summary>
public sealed record TcpStreamStarted : TunnelEvent
{
    /// <summary>
    /// Client-local identifier for the newly opened TCP stream.
    /// </summary>
    public required Guid StreamId { get; init; }

    /// <summary>
    /// Backend host the client opened.
    /// </summary>
    public required string BackendHost { get; init; }

    /// <summary>
    /// Backend port the client opened.
    /// </summary>
    public required int BackendPort { get; init; }
}
