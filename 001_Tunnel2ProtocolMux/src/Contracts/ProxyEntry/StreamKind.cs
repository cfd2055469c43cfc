namespace Tunnel2.ProxyEntry.Infrastructure.Contracts;

/// <summary>
/// What a relay stream carries. TcpConnect is Tcp under its other name.
/// </summary>
public enum StreamKind
{
    Http = 0,
    Tcp = 1, TcpConnect = Tcp
}
