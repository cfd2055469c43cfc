namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// Outcome of a "configure" command: State "applied", "stored", "reconnecting" or "failed".
/// </summary>
public sealed class RemoteConfigurationReceipt
{
    public int V { get; init; }
    public string State { get; init; } = string.Empty;
    public string? Revision { get; init; }
    public string? ReasonCode { get; init; }
}
