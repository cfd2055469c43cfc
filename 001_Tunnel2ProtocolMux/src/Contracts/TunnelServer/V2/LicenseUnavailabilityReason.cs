namespace Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

/// <summary>
/// Why one licence cannot be used. Names on one line are one reason under its other names.
/// </summary>
public enum LicenseUnavailabilityReason
{
    LicenseExpired = 0, Expired = LicenseExpired,
    LicenseInactive = 1, Inactive = LicenseInactive,
    TierNotSupported = 2, EndpointTypeNotSupported = TierNotSupported,
    EndpointBusy = 3,
    NoPortAssigned = 4, PortNotAllocated = NoPortAssigned
}
