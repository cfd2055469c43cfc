namespace Tunnel.ClientCore.Monitoring;

/// <summary>
/// Represents the state of a session.
/// </summary>
public enum SessionState
{
    /// <summary>
    /// Session is initializing.
    /// </summary>
    Initializing,

    /// <summary>
    /// Session is connected.
    /// </summary>
    Connected,

    /// <summary>
    /// Session is reconnecting.
    /// </summary>
    Reconnecting,

    /// <summary>
    /// Session is disconnected.
    /// </summary>
    Disconnected
}
