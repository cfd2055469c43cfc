namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// The machine-readable classification of a licence refusal.
/// </summary>
public enum LicenceRefusalKind
{
    /// <summary>The licence has expired.</summary>
    Expired,

    /// <summary>The licence was deleted.</summary>
    Deleted,

    /// <summary>The licence was disabled.</summary>
    Disabled,

    /// <summary>The device is banned.</summary>
    DeviceBanned,

    /// <summary>The client's protocol is no longer supported.</summary>
    ProtocolNotSupported,

    /// <summary>The licence is already bound to another device.</summary>
    BoundToOtherDevice
}
