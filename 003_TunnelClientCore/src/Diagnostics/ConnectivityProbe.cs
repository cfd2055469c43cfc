using System.Net.Sockets;

namespace Tunnel.ClientCore.Diagnostics;

/// <summary>Completeness: <see cref="NotProbed"/> means the judgement is not made — never Network-down by default.</summary>
public enum ConnectivityVerdict
{
    NotProbed = 0,
    DpiSuspected = 1,
    NetworkDown = 2,
    Inconclusive = 3
}

/// <summary>TCP reachability probe injected for testability.</summary>
public interface IConnectivityProbe
{
    Task<bool> CanConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct);
}
