using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel2.ProxyEntry.Client;

/// <summary>
/// Asks the relay's bootstrap endpoint (from the session negotiation) where the mux uplink is.
/// A refused or unreadable answer throws, so the caller's retry policy can try again.
/// </summary>
public sealed class BootstrapClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<BootstrapClient> _logger;

    public BootstrapClient(HttpClient httpClient, ILogger<BootstrapClient> logger)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// GET {bootstrapEndpoint}?tunnelId=..&amp;licenseId=..
    /// </summary>
    public Task<BootstrapResponse> CallAsync(string bootstrapEndpoint, Guid tunnelId, string licenseId, CancellationToken cancellationToken)
        => GetAsync(bootstrapEndpoint, $"tunnelId={tunnelId}&licenseId={Uri.EscapeDataString(licenseId ?? string.Empty)}", cancellationToken);

    /// <summary>
    /// GET {bootstrapEndpoint}?sessionId=..
    /// </summary>
    public Task<BootstrapResponse> GetUplinkEndpointAsync(string bootstrapEndpoint, Guid sessionId, CancellationToken cancellationToken)
        => GetAsync(bootstrapEndpoint, $"sessionId={sessionId}", cancellationToken);

    private async Task<BootstrapResponse> GetAsync(string bootstrapEndpoint, string query, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(bootstrapEndpoint))
        {
            throw new InvalidOperationException("Bootstrap endpoint is missing from the session negotiation");
        }

        var url = bootstrapEndpoint + (bootstrapEndpoint.Contains('?') ? "&" : "?") + query;
        _logger.LogDebug("Bootstrap request: {Url}", url);

        using var response = await _httpClient.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();

        var bootstrap = await response.Content.ReadFromJsonAsync<BootstrapResponse>(JsonOptions.Default, cancellationToken);
        if (bootstrap is null || string.IsNullOrEmpty(bootstrap.MuxTcpEndpoint))
        {
            throw new InvalidOperationException("Bootstrap response carries no mux endpoint");
        }

        return bootstrap;
    }
}
