using Microsoft.Extensions.Logging;

namespace Tunnel2.ProxyEntry.Client;

/// <summary>
/// Probes a tunnel's public health path, {publicUrl}/.well-known/xtunnel/http/health, through the relay.
/// </summary>
public sealed class HealthCheckClient : IDisposable
{
    public const string HealthPath = "/.well-known/xtunnel/http/health";
    public const string ErrorHeader = "X-Tunnel-Error";
    public const string OwnerHeader = "X-Tunnel-Owner";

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
            if (response.Headers.TryGetValues(ErrorHeader, out var errors))
            {
                return new HealthCheckResult
                {
                    IsSplitBrain = true,
                    ErrorType = errors.FirstOrDefault(),
                    OwnerEntryId = response.Headers.TryGetValues(OwnerHeader, out var owners) ? owners.FirstOrDefault() : null,
                    ErrorMessage = $"HTTP {(int)response.StatusCode}"
                };
            }

            return response.IsSuccessStatusCode
                ? new HealthCheckResult { IsHealthy = true }
                : new HealthCheckResult { ErrorMessage = $"HTTP {(int)response.StatusCode}" };
        }
        catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger?.LogDebug(ex, "Health probe failed");
            return new HealthCheckResult { ErrorMessage = ex.Message };
        }
    }

    public void Dispose() => _httpClient.Dispose();
}
