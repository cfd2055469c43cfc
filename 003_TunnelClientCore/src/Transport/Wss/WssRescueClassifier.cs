using System.Net.Sockets;

namespace Tunnel.ClientCore.Transport.Wss;

/// <summary>
/// Decides whether a direct connect failed at the network layer, the only failures the WSS:443
/// rescue transport can help with.
/// </summary>
public static class WssRescueClassifier
{
    /// <summary>Walk the exception chain looking for any socket / IO / Timeout node — the only failures a TCP probe can usefully classify.</summary>
    public static bool IsNetworkLevel(Exception ex)
    {
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is SocketException or IOException or TimeoutException)
            {
                return true;
            }
        }
        return false;
    }
}
