using Microsoft.Extensions.Logging;

namespace Tunnel.ClientCore.Http;

/// <summary>
/// Probes the tunnel's public health path (/.well-known/xtunnel/http/health) through the relay.
/// A 2xx answer is healthy; an X-Tunnel-Error header marks a split brain (the request reached a
/// relay entry that does not hold this tunnel, X-Tunnel-Owner-Entry naming the one that does).
/// </summary>
public sealed class HealthCheckClient : IDisposable
{
    internal const string HealthPath = "/.well-known/xtunnel/http/health";

    private readonly HttpClient _httpClient;
    private readonly ILogger? _logger;

    public HealthCheckClient(TimeSpan timeout, ILogger? logger)
    {
        _httpClient = new HttpClient { Timeout = timeout };
        _logger = logger;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(string publicUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.GetAsync(publicUrl.TrimEnd('/') + HealthPath, cancellationToken);
            if (response.Headers.TryGetValues("X-Tunnel-Error", out var errors))
            {
                response.Headers.TryGetValues("X-Tunnel-Owner-Entry", out var owners);
                return new HealthCheckResult
                {
                    IsSplitBrain = true,
                    ErrorType = errors.FirstOrDefault(),
                    OwnerEntryId = owners?.FirstOrDefault(),
                    ErrorMessage = $"HTTP {(int)response.StatusCode}"
                };
            }

            return response.IsSuccessStatusCode
                ? new HealthCheckResult { IsHealthy = true }
                : new HealthCheckResult { ErrorMessage = $"HTTP {(int)response.StatusCode}" };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger?.LogDebug(ex, "Health probe of {Url} failed", publicUrl);
            return new HealthCheckResult { ErrorMessage = ex.Message };
        }
    }

    public void Dispose() => _httpClient.Dispose();
}
