namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// The state the account wants a tunnel in ("running" or "stopped"), as the server reports it.
/// </summary>
public sealed class DesiredTunnelState
{
    public Guid TunnelId { get; init; }
    public string DesiredState { get; init; } = string.Empty;
    public long? IntentVersion { get; init; }
    public DateTimeOffset? DesiredStateChangedAt { get; init; }
}
