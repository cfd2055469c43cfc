/*
 * Enumerates the reasons a tunnel connection ended, Unknown included.
 */
namespace Tunnel.ClientCore.Events;

public enum DisconnectedReason
{
    UserStop,
    NetworkError,
    AuthFailed,
    LicenseMissing,
    ServerRejected,
    Timeout,
    ControlPlaneStop,
    Unknown
}
