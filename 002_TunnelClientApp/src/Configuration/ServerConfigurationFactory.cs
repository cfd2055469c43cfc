namespace Tunnel.ClientApp.Configuration;

/// <summary>
/// Builds the <see cref="ServerConfiguration"/>: production by default, this machine when
/// <c>TUNNEL_ENV=Development</c>, or the server named by <c>--server-url</c>.
/// </summary>
internal static class ServerConfigurationFactory
{
    public const int DefaultTunnelServerPort = 12006;

    private const string ProductionHost = "edge.example";
    private const string DevelopmentApiBaseUrl = "http://localhost:12005";

    public static ServerConfiguration Create() =>
        Environment.GetEnvironmentVariable("TUNNEL_ENV") == "Development"
            ? new ServerConfiguration(DevelopmentApiBaseUrl, "localhost", DefaultTunnelServerPort)
            : new ServerConfiguration("https://" + ProductionHost, ProductionHost, DefaultTunnelServerPort);

    /// <summary>The API at <paramref name="serverUrl"/>; the control plane is on the same host.</summary>
    public static ServerConfiguration CreateWithCustomUrl(string serverUrl)
    {
        var apiBaseUrl = serverUrl.Trim().TrimEnd('/');
        var host = Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : apiBaseUrl;
        return new ServerConfiguration(apiBaseUrl, host, DefaultTunnelServerPort);
    }
}
