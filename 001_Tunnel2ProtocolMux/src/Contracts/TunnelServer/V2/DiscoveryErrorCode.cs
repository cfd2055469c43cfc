namespace Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

/// <summary>
/// Why licence discovery or session negotiation failed as a whole. Names on one line are one
/// code under its other names.
/// </summary>
public enum DiscoveryErrorCode
{
    None = 0,
    NoLicenseKey = 1, LicenseKeyRequired = NoLicenseKey,
    InvalidOrExpired = 2, LicenseKeyExpired = InvalidOrExpired,
    LicenseNotActive = 3, LicenseKeyInvalid = LicenseNotActive,
    TierNotSupported = 4, TcpNotSupportedInReservedTier = TierNotSupported,
    EndpointCollision = 5, TunnelAlreadyExists = EndpointCollision,
    NotProvisioned = 6, SubscriptionPaymentRequired = NotProvisioned,
    ServerError = 7, InternalServerError = ServerError,
    PresencePollSlowDown = 8
}
