namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// Availability of a licence's tunnel slot. Ready, ConfigurationSuspended and SubscriptionSuspended
/// are Free, Disabled and Expired under their other names.
/// </summary>
public enum TunnelStatus
{
    Free = 0, Ready = Free,
    Busy = 1,
    Disabled = 2, ConfigurationSuspended = Disabled,
    Expired = 3, SubscriptionSuspended = Expired
}
