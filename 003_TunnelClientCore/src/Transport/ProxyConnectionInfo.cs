namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Where a backend response goes: the session, the stream and the pool that carries it.
/// </summary>
public sealed class ProxyConnectionInfo
{
    public required Guid SessionId { get; init; }
    public required Guid StreamId { get; init; }
    public required IConnectionPool ConnectionPool { get; init; }
}
