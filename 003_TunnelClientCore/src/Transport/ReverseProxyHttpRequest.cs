namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Parses the head of a raw HTTP/1.x request as the relay forwards it.
/// </summary>
public static class ReverseProxyHttpRequest
{
    /// <summary>
    /// Request line and headers up to the first empty line; null when the request line is not
    /// "METHOD TARGET HTTP/x.y". Host and port come from an absolute-form target, else from the
    /// Host header (port 80 by default).
    /// </summary>
    public static ParsedHttpRequest? Parse(string httpRequest)
    {
        var lines = httpRequest.Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/", StringComparison.Ordinal))
        {
            return null;
        }

        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1).TakeWhile(line => line.Length > 0))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                return null;
            }

            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            headers[name] = headers.TryGetValue(name, out var existing) ? existing + ", " + value : value;
        }

        var (host, port) = Uri.TryCreate(requestLine[1], UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http", StringComparison.Ordinal)
            ? (absolute.Host, absolute.Port)
            : SplitHost(headers.GetValueOrDefault("Host"));

        var request = new ParsedHttpRequest
        {
            Method = requestLine[0],
            Target = requestLine[1],
            Version = requestLine[2],
            Host = host,
            Port = port
        };
        foreach (var (name, value) in headers)
        {
            request.Headers[name] = value;
        }

        return request;
    }

    private static (string Host, int Port) SplitHost(string? hostHeader)
    {
        if (string.IsNullOrEmpty(hostHeader))
        {
            return ("localhost", 80);
        }

        var colon = hostHeader.LastIndexOf(':');
        return colon > 0 && !hostHeader.EndsWith(']') && int.TryParse(hostHeader[(colon + 1)..], out var port)
            ? (hostHeader[..colon], port)
            : (hostHeader, 80);
    }
}
