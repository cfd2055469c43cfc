using System;
using Tunnel2.TunnelServer.Client.Clients;
using Tunnel2.TunnelServer.Client.Common;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel2.TunnelServer.Client.Common;

#region Records

/// <summary>
/// Connection information returned after successful TunnelServer handshake.
/// TunnelMetadata.SessionId is the single source of truth for session identification.
/// </summary>
public sealed class TunnelConnectionInfo
{
    /// <summary>
    /// Full tunnel metadata from the server response.
    /// The SessionId here is the canonical session identifier.
    /// </summary>
    public required TunnelMetadata TunnelMetadata { get; init; }

    /// <summary>
    /// JWT returned by TunnelServer for subsequent stream authorization.
    /// </summary>
    public required string Jwt { get; init; }

    /// <summary>
    /// JWT expiration time (UTC).
    /// </summary>
    public required DateTimeOffset JwtExpiresAt { get; init; }

    /// <summary>
    /// TunnelServer host for stream connections.
    /// </summary>
    public string? ProxyEntryHost { get; init; }

    /// <summary>
    /// TunnelServer port for stream connections.
    /// </summary>
    public int? ProxyEntryPort { get; init; }

    /// <summary>
    /// Bootstrap endpoint URL if available.
    /// </summary>
    public string? BootstrapEndpoint { get; init; }

    /// <summary>
    /// Derived from TunnelMetadata.TunnelId — not stored separately.
    /// </summary>
    public Guid TunnelId => TunnelMetadata.TunnelId;

    /// <summary>
    /// Canonical session identifier (from TunnelMetadata).
    /// </summary>
    public Guid SessionId => TunnelMetadata.SessionId;

    /// <summary>
    /// The primary HTTP URL for this tunnel (first alias, if any).
    /// Derived from TunnelMetadata.GetPrimaryHttpAlias(); null if there is no alias.
    /// </summary>
    public string? PrimaryHttpUrl => TunnelMetadata.GetPrimaryHttpAlias()?.ToDisplayString();

    /// <summary>
    /// The primary TCP endpoint (entry-server internal).
    /// Derived from TunnelMetadata.TcpEndpoint.
    /// </summary>
    public string? TcpEndpoint => TunnelMetadata.TcpEndpoint;
}
#endregion
