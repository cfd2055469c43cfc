/*
 * The licence refusals that no retry can cure. A GOAWAY names one by the upper-case code that
 * opens its debug data (LICENSE_EXPIRED: ...), or by the protocol-version error code; a session
 * negotiation names one by its discovery error. Anything not listed here is a refusal of this
 * connection, not of the licence, and stays retryable.
 */
using Tunnel.ClientCore.Exceptions;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel.ClientCore.Wire;

public static class PermanentRefusals
{
    public const string LicenseExpired = "LICENSE_EXPIRED";
    public const string LicenseDeleted = "LICENSE_DELETED";
    public const string LicenseDisabled = "LICENSE_DISABLED";
    public const string DeviceBanned = "DEVICE_BANNED";
    public const string ProtocolNotSupported = "PROTOCOL_NOT_SUPPORTED";
    public const string BoundToOtherDevice = "LICENSE_BOUND_TO_OTHER_DEVICE";
    public const string InvalidOrExpired = "INVALID_OR_EXPIRED";
    public const string LicenseNotActive = "LICENSE_NOT_ACTIVE";

    private static readonly (string Code, LicenceRefusalKind Kind)[] GoAwayCodes =
    [
        (LicenseExpired, LicenceRefusalKind.Expired),
        (LicenseDeleted, LicenceRefusalKind.Deleted),
        (LicenseDisabled, LicenceRefusalKind.Disabled),
        (DeviceBanned, LicenceRefusalKind.DeviceBanned),
        (ProtocolNotSupported, LicenceRefusalKind.ProtocolNotSupported),
        (BoundToOtherDevice, LicenceRefusalKind.BoundToOtherDevice),
    ];

    /// <summary>The permanent refusal a GOAWAY carries, or null when it refuses only the connection.</summary>
    public static (LicenceRefusalKind Kind, string Code)? FromGoAway(StreamErrorCode errorCode, string? debugData)
    {
        if (errorCode == StreamErrorCode.UnsupportedProtocolVersion)
        {
            return (LicenceRefusalKind.ProtocolNotSupported, ProtocolNotSupported);
        }

        // The code is the debug data's first word: "LICENSE_EXPIRED: renew at ..." or the code alone.
        var code = (debugData ?? string.Empty).TrimStart().Split([':', ' ', ';'], 2)[0];
        foreach (var (known, kind) in GoAwayCodes)
        {
            if (string.Equals(code, known, StringComparison.Ordinal))
            {
                return (kind, known);
            }
        }
        return null;
    }

    /// <summary>The permanent refusal a negotiation's discovery error names, or null.</summary>
    public static (LicenceRefusalKind Kind, string Code)? FromDiscoveryError(DiscoveryErrorCode? errorCode) => errorCode switch
    {
        DiscoveryErrorCode.InvalidOrExpired => (LicenceRefusalKind.Expired, InvalidOrExpired),
        DiscoveryErrorCode.LicenseNotActive => (LicenceRefusalKind.Disabled, LicenseNotActive),
        _ => null
    };

    /// <summary>
    /// The exception a handshake GOAWAY ends the attempt with: a licence refusal when it names one,
    /// the tunnel limit, or a retryable server refusal.
    /// </summary>
    public static TunnelException ForGoAway(StreamErrorCode errorCode, string? debugData, string message)
    {
        if (FromGoAway(errorCode, debugData) is { } refusal)
        {
            return new LicenceRefusedException(refusal.Kind, refusal.Code, message);
        }
        return errorCode == StreamErrorCode.TunnelLimitReached
            ? new TunnelLimitReachedException(message)
            : new ServerException(message);
    }
}
