namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// A desired state and when it last changed; two intents are equal when both agree.
/// </summary>
public sealed record DesiredTunnelIntent(string DesiredState, DateTimeOffset? ChangedAt);
