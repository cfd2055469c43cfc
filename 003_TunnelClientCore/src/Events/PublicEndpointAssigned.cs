namespace Tunnel.ClientCore.Events;

/// <summary>
/// Emitted by the client workspace host when the server confirms the public
/// endpoint for the tunnel/session.
/// </summary>
public sealed record PublicEndpointAssigned : TunnelEvent
{
    /// <summary>
    /// Server session identity associated with the confirmed endpoint.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>
    /// Full public URL for browser/plain-TCP endpoints, when applicable.
    /// </summary>
    public string? PublicUrl { get; init; }

    /// <summary>
    /// Public host name of the TCP gateway for SSH-backed connections.
    /// </summary>
    public string? PublicTcpHost { get; init; }

    /// <summary>
    /// Public TCP gateway port for SSH-backed connections.
    /// </summary>
    public int? PublicTcpPort { get; init; }

    /// <summary>
    /// <c> Tcp </c>, <c> Http </c> or <c> SshPrivate </c>.
    /// </summary>
    public required string Protocol { get; init; }

    /// <summary>
    /// Server-assigned tunnel identifier to persist for deterministic stop.
    /// </summary>
    public Guid? TunnelId { get; init; }

    /// <summary>
    /// Restart-stable private SSH access file path when the server supplies one.
    /// </summary>
    public string? PrivateSshAccessFile { get; init; }
}
