namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// The tunnel the server granted in a session negotiation.
/// </summary>
public sealed class TunnelMetadata
{
    public Guid TunnelId { get; init; }
    public Guid SessionId { get; init; }
    public Guid LicenseId { get; init; }
    public SessionProtocol Protocol { get; init; }
    public string? PublicUrl { get; init; }
    public IReadOnlyList<TunnelAlias> Aliases { get; init; } = [];
    public int? TcpPort { get; init; }
    public string? TcpEndpoint { get; init; }
    public IReadOnlyList<string>? IpAllowCidrs { get; init; }

    /// <summary>The first HTTP alias, or null when the tunnel has none.</summary>
    public TunnelAlias? GetPrimaryHttpAlias()
        => Aliases?.FirstOrDefault(alias => alias.Type == SessionProtocol.Http);
}
