namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Lifecycle of a buffered stream: open, draining after the peer's close, closed.
/// </summary>
public enum StreamStateEnum
{
    Open,
    Closing,
    Closed
}
