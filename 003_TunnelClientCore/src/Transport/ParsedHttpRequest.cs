namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Request line and headers of an HTTP/1.x request, with the target host and port it names.
/// Headers are matched case-insensitively; a repeated header keeps its values joined by ", ".
/// </summary>
public sealed class ParsedHttpRequest
{
    public required string Method { get; init; }
    public required string Target { get; init; }
    public required string Version { get; init; }
    public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public required string Host { get; set; }
    public required int Port { get; set; }

    /// <summary>"Upgrade: websocket" together with a Connection header that lists "upgrade".</summary>
    public bool IsWebSocketUpgrade =>
        Headers.TryGetValue("Upgrade", out var upgrade)
        && upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase)
        && Headers.TryGetValue("Connection", out var connection)
        && connection.Contains("upgrade", StringComparison.OrdinalIgnoreCase);
}
