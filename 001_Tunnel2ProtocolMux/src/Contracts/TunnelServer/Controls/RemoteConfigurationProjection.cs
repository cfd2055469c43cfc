namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// The tunnel's running configuration as reported to the server.
/// </summary>
public sealed class RemoteConfigurationProjection
{
    public int V { get; init; }
    public string Revision { get; init; } = string.Empty;
    public SessionProtocol Protocol { get; init; }
    public string Backend { get; init; } = string.Empty;
    public bool BackendRedacted { get; init; }
    public int MaxConcurrentTcpConnections { get; init; }
}
