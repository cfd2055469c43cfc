/*
 * Sends this machine's registration to the tunnel server and turns every outcome into a
 * RegistrationResult instead of throwing. RegisterAsync builds a request with the caller's
 * thumbprint and secret plus the local OS description and process architecture, then posts it as
 * JSON. It reports non-2xx status codes, unreadable bodies and exceptions as failed results with a
 * message.
 */
using System.Net.Http.Json;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Services;

/// <summary>
/// Client-side service that performs the RESTful self-registration handshake.
/// </summary>
internal sealed class RegistrationService
{
    private readonly HttpClient _httpClient;

    public RegistrationService(HttpClient httpClient)
    {
        // A null client fails here at construction, not on the first registration.
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
    }

    /// <summary>
    /// Registers this hardware identity with the server.
    /// </summary>
    /// <param name="serverUrl">Base URL of the tunnel server.</param>
    /// <param name="hardwareThumbprint">The machine's hardware thumbprint.</param>
    /// <param name="secretKey">Shared registration secret.</param>
    public async Task<RegistrationResult> RegisterAsync(
        string serverUrl,
        string hardwareThumbprint,
        string secretKey,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var request = new RegisterClientRequest
            {
                HardwareThumbprint = hardwareThumbprint,
                SecretKey = secretKey,
                OsDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                OsArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()
            };

            var url = serverUrl.TrimEnd('/') + "/api/v1/client/register";
            var response = await _httpClient.PostAsJsonAsync(url, request, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                // The raw body goes into the message as-is and may be empty, giving e.g. "HTTP
                // 403: ".
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                return new RegistrationResult
                {
                    Success = false,
                    Message = $"HTTP {(int)response.StatusCode}: {body}",
                    Tier = null
                };
            }

            var result = await response.Content.ReadFromJsonAsync<RegisterClientResponse>(cancellationToken);
            if (result is null)
            {
                return new RegistrationResult
                {
                    Success = false,
                    Message = "Failed to parse server response",
                    Tier = null
                };
            }

            // A 2xx reply can still carry Success = false; the server's flag and message are
            // passed through, with a null message turned into an empty string.
            return new RegistrationResult
            {
                Success = result.Success,
                Message = result.Message ?? string.Empty,
                Tier = result.Tier
            };
        }
        catch (HttpRequestException ex)
        {
            return new RegistrationResult
            {
                Success = false,
                Message = $"Connection failed: {ex.Message}",
                Tier = null
            };
        }
        catch (TaskCanceledException)
        {
            return new RegistrationResult
            {
                Success = false,
                Message = "Request timed out",
                Tier = null
            };
        }
        catch (Exception ex)
        {
            return new RegistrationResult
            {
                Success = false,
                Message = $"Unexpected error: {ex.Message}",
                Tier = null
            };
        }
    }
}

/// <summary>
/// Tier is null on every failure path built above; on a parsed reply it is whatever the server
/// sent.
/// </summary>
internal sealed class RegistrationResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public Tunnel2.TunnelServer.Infrastructure.Contracts.ClientTier? Tier { get; init; }
}
