namespace Tunnel.ClientCore.Events;

/// <summary>
/// Emitted when a client-managed connection driver receives a log message
/// from the remote server.
/// </summary>
public sealed record LogMessageReceived : TunnelEvent
{
    /// <summary>
    /// Severity/level string as classified by the server (for example,
    /// <c> "Information" </c>, <c> "Warning" </c>, <c> "Error" </c>).
    /// </summary>
    public required string Level { get; init; }

    /// <summary>
    /// Human-readable log message text.
    /// </summary>
    public required string Message { get; init; }
}
