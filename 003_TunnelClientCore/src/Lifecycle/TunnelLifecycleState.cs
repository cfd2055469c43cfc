namespace Tunnel.ClientCore.Lifecycle;

/// <summary>
/// Lifecycle state of the tunnel client.
/// </summary>
public enum TunnelLifecycleState
{
    /// <summary>Program startup and configuration load.</summary>
    Bootstrapping,

    /// <summary>Wizard menu active (no license selection yet).</summary>
    WizardMenu,

    /// <summary>License endpoint selection in progress.</summary>
    SelectingLicense,

    /// <summary>Tunnel is actively running.</summary>
    Running,

    /// <summary>Connection lost, reconnecting.</summary>
    Reconnecting,

    /// <summary>Unrecoverable error, session halted.</summary>
    Failed,

    /// <summary>Graceful cancellation in progress.</summary>
    ShuttingDown,

    /// <summary>Shutdown complete, resources released.</summary>
    Stopped
}
