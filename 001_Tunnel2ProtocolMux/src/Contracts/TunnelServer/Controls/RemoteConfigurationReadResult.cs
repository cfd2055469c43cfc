namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// Answer to a "configuration-read": Availability "available", "unavailable" or "unknown"; an
/// available projection carries Projection, an available receipt carries Receipt with the
/// original command, session and command digest.
/// </summary>
public sealed class RemoteConfigurationReadResult
{
    public int V { get; init; }
    public string Kind { get; init; } = string.Empty;
    public string Availability { get; init; } = string.Empty;
    public Guid? OriginalCommandId { get; init; }
    public Guid? OriginalSessionId { get; init; }
    public string? CommandDigest { get; init; }
    public RemoteConfigurationProjection? Projection { get; init; }
    public RemoteConfigurationReceipt? Receipt { get; init; }
}
