namespace Tunnel2.ProxyEntry.Infrastructure.Contracts;

/// <summary>
/// The relay's bootstrap answer: where the mux uplink listens ("host:port"), the uplink token
/// and its lifetime in seconds, the public host, and an optional WSS uplink URL.
/// </summary>
public sealed class BootstrapResponse
{
    public string MuxTcpEndpoint { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
    public int Ttl { get; init; }
    public string PublicHost { get; init; } = string.Empty;
    public string? WssUplinkEndpoint { get; init; }
}
