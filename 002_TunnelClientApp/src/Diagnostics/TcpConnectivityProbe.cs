using System.Net.Sockets;

namespace Tunnel.ClientApp.Diagnostics;

/// <summary>
/// Plain TCP connect probe — used by <see cref="DpiBlockDetector"/>
/// to check whether the primary tunnel port (<c>9443</c> default) is
/// reachable and whether a rescue port (<c>443</c>) is reachable. Caller
/// classifies: primary fails + <c>:443</c> works ⇒ DPI suspected; both
/// fail ⇒ network down; primary works ⇒ (not a failure).
/// </summary>
/// <remarks>
/// Never throws on connect failures — DNS, refused, timeout, unreachable
/// all return <c>false</c>. The probe is a one-shot diagnostic, not a
/// fallback tunnel attempt; it does not retry.
/// </remarks>
internal sealed class TcpConnectivityProbe : IConnectivityProbe
{
    public static readonly TcpConnectivityProbe Instance = new();

    /// <summary>TCP connect with a wall-clock timeout. Returns <c>true</c> on <c>TcpClient.Connected == true</c>; <c>false</c> otherwise (timeout / DNS / refused / unreachable).</summary>
    public async Task<bool> CanConnectAsync(string host, int port, TimeSpan timeout, CancellationToken ct)
    {
        using var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        probeCts.CancelAfter(timeout);

        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(host, port, probeCts.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (SocketException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
