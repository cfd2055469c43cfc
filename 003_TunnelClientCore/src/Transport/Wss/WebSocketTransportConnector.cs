using System.Net.WebSockets;
using Nerdbank.Streams;

namespace Tunnel.ClientCore.Transport.Wss;

/// <summary>
/// Opens a WebSocket (the WSS:443 rescue transport) and exposes it as a duplex byte stream, so
/// the same framing runs over it as over TLS.
/// </summary>
public static class WebSocketTransportConnector
{
    /// <summary>Upper bound for the WebSocket connect, TLS and upgrade included.</summary>
    public static TimeSpan ConnectTimeout { get; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Connects to <paramref name="url"/>; <paramref name="insecureSkipVerify"/> accepts any
    /// server certificate. The stream and the socket are owned by the caller.
    /// </summary>
    public static async Task<(Stream Stream, ClientWebSocket WebSocket)> ConnectAsync(
        Uri url,
        bool insecureSkipVerify,
        CancellationToken cancellationToken)
    {
        var webSocket = new ClientWebSocket();
        if (insecureSkipVerify)
        {
            webSocket.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(ConnectTimeout);
        try
        {
            await webSocket.ConnectAsync(url, timeout.Token);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            webSocket.Dispose();
            throw new TimeoutException($"WSS connect to {url} timed out after {ConnectTimeout.TotalSeconds:F0}s");
        }
        catch
        {
            webSocket.Dispose();
            throw;
        }

        return (webSocket.AsStream(), webSocket);
    }
}
