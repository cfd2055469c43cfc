using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// Maps the server's refusals that no retry can cure to a <see cref="LicenceRefusalKind"/> and the
/// refusal code the client reports. A GoAway names its refusal by code token in its debug text
/// (e.g. <c>LICENSE_EXPIRED: ...</c>); a negotiation answer by its <see cref="DiscoveryErrorCode"/>.
/// </summary>
public static class PermanentRefusals
{
    private static readonly (string Code, LicenceRefusalKind Kind)[] GoAwayCodes =
    [
        ("LICENSE_EXPIRED", LicenceRefusalKind.Expired),
        ("LICENSE_DELETED", LicenceRefusalKind.Deleted),
        ("LICENSE_DISABLED", LicenceRefusalKind.Disabled),
        ("DEVICE_BANNED", LicenceRefusalKind.DeviceBanned),
        ("PROTOCOL_NOT_SUPPORTED", LicenceRefusalKind.ProtocolNotSupported),
        ("LICENSE_BOUND_TO_OTHER_DEVICE", LicenceRefusalKind.BoundToOtherDevice),
    ];

    /// <summary>The permanent refusal a GoAway carries, or null when a retry may succeed.</summary>
    public static (LicenceRefusalKind Kind, string Code)? FromGoAway(StreamErrorCode code, string? debugData)
    {
        if (code == StreamErrorCode.UnsupportedProtocolVersion)
        {
            return (LicenceRefusalKind.ProtocolNotSupported, "PROTOCOL_NOT_SUPPORTED");
        }

        foreach (var (token, kind) in GoAwayCodes)
        {
            if (debugData?.Contains(token, StringComparison.OrdinalIgnoreCase) == true)
            {
                return (kind, token);
            }
        }

        return null;
    }

    /// <summary>The permanent refusal a negotiation error stands for, or null.</summary>
    public static (LicenceRefusalKind Kind, string Code)? FromDiscoveryError(DiscoveryErrorCode? code) => code switch
    {
        DiscoveryErrorCode.LicenseKeyExpired => (LicenceRefusalKind.Expired, "LICENSE_EXPIRED"),
        DiscoveryErrorCode.LicenseKeyInvalid => (LicenceRefusalKind.Disabled, "LICENSE_NOT_ACTIVE"),
        _ => null,
    };

    /// <summary>
    /// The exception a handshake GoAway ends in: a licence refusal, the tunnel limit, or a
    /// retryable server refusal.
    /// </summary>
    public static Exception ForGoAway(StreamErrorCode code, string? debugData, string message)
    {
        if (FromGoAway(code, debugData) is { } refusal)
        {
            return new LicenceRefusedException(refusal.Kind, refusal.Code, message);
        }

        return code == StreamErrorCode.TunnelLimitReached
            ? new TunnelLimitReachedException(message)
            : new ServerException(message);
    }
}
