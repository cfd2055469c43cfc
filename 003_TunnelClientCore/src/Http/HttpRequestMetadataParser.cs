using System.Text;

namespace Tunnel.ClientCore.Http;

/// <summary>
/// Reads the method and path from the request line of a raw HTTP/1.x request.
/// </summary>
public static class HttpRequestMetadataParser
{
    /// <summary>(Method, Path) of "METHOD PATH HTTP/x.y", or null when the bytes do not start with one.</summary>
    public static (string Method, string Path)? ParseRequest(byte[] rawRequest)
    {
        var lineEnd = Array.IndexOf(rawRequest, (byte)'\n');
        var line = Encoding.ASCII.GetString(rawRequest, 0, lineEnd < 0 ? rawRequest.Length : lineEnd).TrimEnd('\r');
        var parts = line.Split(' ');
        if (parts.Length != 3 || parts[0].Length == 0 || parts[1].Length == 0
            || !parts[2].StartsWith("HTTP/", StringComparison.Ordinal))
        {
            return null;
        }

        return (parts[0], parts[1]);
    }
}
