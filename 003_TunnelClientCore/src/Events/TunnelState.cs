/*
 * Enumerates tunnel connection and lifecycle states.
 */
namespace Tunnel.ClientCore.Events;

public enum TunnelState
{
    Idle,
    Connecting,
    Connected,
    Degraded,
    Disconnected,
    Reconnecting,
    ShuttingDown,
    Stopped,
    Faulted,
    /// <summary>
    /// Implicit numbering continues here, so Init is 9.
    /// </summary>
    Init,
    Running,
    Stopping,
    Untracked
}
