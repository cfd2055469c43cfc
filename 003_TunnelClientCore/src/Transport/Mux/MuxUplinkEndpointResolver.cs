using Tunnel.ClientCore.Exceptions;

namespace Tunnel.ClientCore.Transport.Mux;

/// <summary>
/// Checks the bootstrap endpoint a session negotiated and turns the relay's announced mux
/// endpoint into the "host:port" the uplink connects to.
/// </summary>
public static class MuxUplinkEndpointResolver
{
    /// <summary>
    /// The mux uplink is found through an HTTP(S) bootstrap call; anything else (empty, or a
    /// bare endpoint) can never be a bootstrap target, so fail with an actionable message.
    /// </summary>
    public static void EnsureBootstrapModeForMux(string? bootstrapEndpoint)
    {
        if (string.IsNullOrWhiteSpace(bootstrapEndpoint)
            || !Uri.TryCreate(bootstrapEndpoint, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ConfigurationException(
                $"The tunnel server announced '{bootstrapEndpoint}' as bootstrap endpoint; the mux uplink needs an http(s) bootstrap URL.");
        }
    }

    /// <summary>
    /// "host:port" of the mux uplink; a "scheme://host:port[/...]" form is reduced to its
    /// authority.
    /// </summary>
    public static string Resolve(string muxTcpEndpoint)
    {
        var endpoint = muxTcpEndpoint.Trim();
        if (endpoint.Contains("://", StringComparison.Ordinal)
            && Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
            && !uri.IsDefaultPort)
        {
            return $"{uri.Host}:{uri.Port}";
        }

        return endpoint;
    }
}
