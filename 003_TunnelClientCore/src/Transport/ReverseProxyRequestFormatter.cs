using System.Text;
using Tunnel.ClientCore.WebSocket;

namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Writes a parsed request head back to bytes for the backend, and finds the backend WebSocket
/// a repeated upgrade belongs to.
/// </summary>
public static class ReverseProxyRequestFormatter
{
    /// <summary>Request line, headers and the empty line, byte for byte (Latin-1).</summary>
    public static byte[] FormatHead(ParsedHttpRequest request)
    {
        var head = new StringBuilder()
            .Append(request.Method).Append(' ').Append(request.Target).Append(' ').Append(request.Version).Append("\r\n");
        foreach (var (name, value) in request.Headers)
        {
            head.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        return Encoding.Latin1.GetBytes(head.Append("\r\n").ToString());
    }

    /// <summary>
    /// The open backend WebSocket whose upgrade carried the same Sec-WebSocket-Key as this
    /// request, if any.
    /// </summary>
    public static WebSocketProxy? TryGetExistingWebSocket(string httpRequest)
        => ReverseProxyHttpRequest.Parse(httpRequest) is { IsWebSocketUpgrade: true } request
           && request.Headers.TryGetValue("Sec-WebSocket-Key", out var key)
            ? WebSocketProxy.Find(key)
            : null;
}
