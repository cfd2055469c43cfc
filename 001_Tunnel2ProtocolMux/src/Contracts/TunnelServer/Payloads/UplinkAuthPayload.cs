namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

/// <summary>
/// Body of the UplinkAuth frame that opens a data-plane uplink: the bootstrap token and the
/// session it serves.
/// </summary>
public sealed class UplinkAuthPayload
{
    public string Token { get; init; } = string.Empty;
    public string? ServerToken { get; init; }
    public bool RequirePrivateSsh { get; init; }
    public bool RequirePrivateAccessV2 { get; init; }
    public Guid SessionId { get; init; }
    public string PublicHost { get; init; } = string.Empty;
    public Guid TunnelId { get; init; }
    public SessionProtocol Protocol { get; init; }
    public string? HardwareThumbprint { get; init; }
    public int? PublicTcpPort { get; init; }
    public string ClientVersion { get; init; } = string.Empty;
    public IReadOnlyList<string>? IpAllowCidrs { get; init; }
}
