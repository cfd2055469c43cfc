namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// Error codes of error and GoAway frames. Names on one line are one code under its other names.
/// </summary>
public enum StreamErrorCode
{
    None = 0,
    InternalError = 1, InternalStreamError = InternalError,
    BackendError = 2, UpstreamFailed = BackendError,
    HeldTunnelPreempted = 3, HeldTunnelRetry = HeldTunnelPreempted,
    TunnelLimitReached = 4,
    QuotaExceeded = 5,
    UnsupportedProtocolVersion = 6,
    UnknownCapability = 7,
    /// <summary>The server no longer knows the session or tunnel the client refers to.</summary>
    SessionNotFound = 8
}
