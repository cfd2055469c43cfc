namespace Tunnel2.TunnelServer.Client.Common;

/// <summary>
/// Connection state of the tunnel client.
/// </summary>
public enum TunnelConnectionState
{
    Disconnected = 0,
    Connecting = 1,
    Handshaking = 2,
    Connected = 3,
    Reconnecting = 4,
    Failed = 5,
}
