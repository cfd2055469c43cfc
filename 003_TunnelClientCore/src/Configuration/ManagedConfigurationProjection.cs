using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// The protocol and backend destination of the tunnel for a managed launch.
/// </summary>
public sealed record ManagedConfigurationProjection(
    Guid TunnelId,
    string Revision,
    SessionProtocol Protocol,
    string Backend,
    bool BackendRedacted,
    int MaxConcurrentTcpConnections,
    string? RuntimeRevision = null);
