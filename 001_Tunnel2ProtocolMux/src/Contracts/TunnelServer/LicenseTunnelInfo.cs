namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// A tunnel held by a licence, as listed in licence discovery.
/// </summary>
public sealed class LicenseTunnelInfo
{
    public Guid TunnelId { get; init; }
    public bool IsPrimary { get; init; }
    public string? Name { get; init; }
    public string? PublicUrl { get; init; }
}
