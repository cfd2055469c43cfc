namespace Tunnel.ClientCore.Transport.Wss;

/// <summary>
/// Builds the WSS:443 rescue URL from the endpoint a relay announces. No announcement means the
/// relay has no rescue door.
/// </summary>
public static class WssRescueUrlBuilder
{
    /// <summary>
    /// The data-plane rescue URL: an absolute ws/wss URL is taken as is, http/https is mapped to
    /// ws/wss, and a bare "host[:port]" becomes "wss://host[:port]/".
    /// </summary>
    public static Uri? DataUrl(string? wssUplinkEndpoint)
    {
        if (string.IsNullOrWhiteSpace(wssUplinkEndpoint))
        {
            return null;
        }

        var endpoint = wssUplinkEndpoint.Trim();
        if (!endpoint.Contains("://", StringComparison.Ordinal))
        {
            endpoint = "wss://" + endpoint;
        }

        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var scheme = uri.Scheme switch
        {
            "wss" or "https" => "wss",
            "ws" or "http" => "ws",
            _ => null
        };

        return scheme is null ? null : new UriBuilder(uri) { Scheme = scheme, Port = uri.IsDefaultPort ? -1 : uri.Port }.Uri;
    }
}
