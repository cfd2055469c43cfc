namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// A licence offered to this device in licence discovery.
/// </summary>
public sealed class LicenseEndpointInfo
{
    public string LicenseId { get; init; } = string.Empty;
    public string LicenseSecret { get; init; } = string.Empty;
    public string Plan { get; init; } = string.Empty;
    public string Endpoint { get; init; } = string.Empty;
    public TunnelStatus TunnelStatus { get; init; }
    public bool IsDefault { get; init; }
    public bool IsPaid { get; init; }
    public IReadOnlyList<LicenseTunnelInfo>? Tunnels { get; init; }
    public IReadOnlyList<TunnelAlias>? Addresses { get; init; }
}
