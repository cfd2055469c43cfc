namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// The server's answer to a handshake (contract version 1).
/// </summary>
public class SessionNegotiationResponse
{
    public TunnelMetadata? TunnelMetadata { get; init; }
    public string? ProxyEntryId { get; init; }
    public string? PublicUrl { get; init; }
    public string? BootstrapEndpoint { get; init; }
    public string? TunnelHost { get; init; }
    public int? TunnelPort { get; init; }
    public TransportType Transport { get; init; }
    public string? Jwt { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public int? TtlSeconds { get; init; }
    public string? PublicTcpEndpoint { get; init; }
    public List<LicenseEndpointInfo>? AvailableLicenses { get; init; }
}
