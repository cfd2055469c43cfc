namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// Transport of the data-plane uplink: plain TCP, or TCP wrapped in TLS.
/// </summary>
public enum TransportType
{
    Tcp = 0,
    Tls = 1
}
