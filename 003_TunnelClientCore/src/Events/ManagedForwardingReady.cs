using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Events;

/// <summary>
/// Emitted when the client-side connection driver reports that the declarative
/// forwarding and serve mappings are confirmed applied.
/// </summary>
/// <remarks>
/// <c> SessionId </c> carries the server session identity.
/// </remarks>
public sealed record ManagedForwardingReady(
    Guid HostInstanceId,
    Guid RunId,
    Guid AttemptId,
    Guid SessionId,
    Guid ClientInstanceId,
    Guid LicenseId,
    Guid TunnelId,
    string Revision,
    SessionProtocol Protocol,
    int MaxConcurrentTcpConnections,
    string? PersistedRevision = null) : TunnelEvent;
