namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// The protocol a tunnel session carries. PlainTcp is Tcp and HttpProxy is Http under their other names.
/// </summary>
public enum SessionProtocol
{
    Http = 0, HttpProxy = Http,
    Tcp = 1, PlainTcp = Tcp,
    Udp = 2,
    Quic = 3,
    Binary = 4,
    YamuxClient = 5,
    MultiplexJson = 6
}
