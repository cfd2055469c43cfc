using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// A licence found in discovery but not usable on this device, with the reason.
/// </summary>
public sealed class RejectedLicense
{
    public string LicenseKey { get; init; } = string.Empty;
    public ClientTier? Tier { get; init; }
    public string Endpoint { get; init; } = string.Empty;
    public LicenseUnavailabilityReason Reason { get; init; }
    public string ReasonMessage { get; init; } = string.Empty;
}
