/*
 * Talks to a tunnel server over HTTP. It registers a license by posting a JSON request built from
 * a secret key and a machine thumbprint, offers a forced re-registration sent with a bearer token,
 * and fetches auth settings with a GET. Each request URL is the configured base URL with its
 * trailing slashes trimmed, followed by a fixed path. The registration methods throw only for
 * empty arguments. Non-success status codes, unreadable bodies and thrown exceptions all come back
 * as a result with Success false and a message. One HttpClient serves every call, and it is
 * disposed only if this instance created it.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using Tunnel2.TunnelServer.Client.Common;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Microsoft.Extensions.Logging;

namespace Tunnel2.TunnelServer.Client;

/// <summary>
/// Client for communicating with TunnelServer authority.
/// Handles license registration and validation.
/// </summary>
public sealed class TunnelServerClient : IDisposable
{
    /// <summary>
    /// Supplies TunnelServerUrl, the base every request path is appended to.
    /// </summary>
    private readonly TunnelClientOptions _options;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient itself, so Dispose leaves a
    /// caller-supplied client for the caller to manage.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private readonly ILogger<TunnelServerClient>? _logger;
    /// <summary>
    /// Makes Dispose idempotent.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Creates a new TunnelServerClient instance.
    /// </summary>
    /// <param name="options">Configuration options</param>
    /// <param name="httpClient">Optional HttpClient (will create one if not provided)</param>
    /// <param name="logger">Optional logger</param>
    public TunnelServerClient(TunnelClientOptions options, HttpClient? httpClient = null, ILogger<TunnelServerClient>? logger = null)
    {
        // Rejecting null here lets every later method read _options.TunnelServerUrl without a null
        // check.
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _httpClient = httpClient ?? new HttpClient();
        // Tested against the parameter, not the field, because the field is never null after the
        // line above.
        _ownsHttpClient = httpClient is null;
        _logger = logger;
    }

    /// <summary>
    /// Registers a client license with the TunnelServer authority.
    /// Resolves the license key to the associated project and creates a new client record.
    /// </summary>
    /// <param name="secretKey">The license key (raw secret)</param>
    /// <param name="hardwareThumbprint">Optional hardware thumbprint (defaults to a hash of hostname and OS description)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>License registration result</returns>
    public async Task<LicenseRegistrationResult> RegisterLicenseAsync(
        string secretKey,
        string? hardwareThumbprint = null,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only keys are rejected too, and this check sits before the try, so the
        // ArgumentException reaches the caller instead of becoming a failed result.
        if (string.IsNullOrWhiteSpace(secretKey))
        {
            throw new ArgumentException("Secret key cannot be empty", nameof(secretKey));
        }

        try
        {
            // Generate hardware thumbprint if not provided
            var thumbprint = hardwareThumbprint ?? GenerateHardwareThumbprint();

            // Create registration request
            var request = new RegisterClientRequest
            {
                HardwareThumbprint = thumbprint,
                SecretKey = secretKey,
                OsDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                OsArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()
            };

            // Send registration request to TunnelServer
            var apiUrl = $"{_options.TunnelServerUrl.TrimEnd('/')}/api/v1/client/register";
            _logger?.LogInformation("Registering license with TunnelServer: {ApiUrl}", apiUrl);

            // PostAsJsonAsync serializes the request object as the JSON body.
            var response = await _httpClient.PostAsJsonAsync(apiUrl, request, cancellationToken);

            // For any non-2xx status the raw body text goes into the message, so a 409 with body
            // "in use" yields "HTTP 409: in use".
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                _logger?.LogError(
                    "License registration failed: HTTP {StatusCode} - {Error}",
                    response.StatusCode,
                    error);

                return new LicenseRegistrationResult
                {
                    Success = false,
                    Message = $"HTTP {(int)response.StatusCode}: {error}",
                    Tier = null
                };
            }

            // Parse response
            var result = await response.Content.ReadFromJsonAsync<RegisterClientResponse>(cancellationToken);

            // ReadFromJsonAsync returns null when the body is the JSON literal null.
            if (result == null)
            {
                _logger?.LogError("Failed to parse registration response");
                return new LicenseRegistrationResult
                {
                    Success = false,
                    Message = "Failed to parse server response",
                    Tier = null
                };
            }

            // A 2xx response can still report Success false. The server's flag is passed through
            // unchanged, along with its tier.
            _logger?.LogInformation(
                "License registration completed: Success={Success}, Tier={Tier}",
                result.Success,
                result.Tier);

            // Map Infrastructure contract to Domain value object
            return new LicenseRegistrationResult
            {
                Success = result.Success,
                Message = result.Message ?? string.Empty,
                Tier = result.Tier
            };
        }
        catch (HttpRequestException ex)
        {
            // Covers failures at the connection level, such as an unreachable host.
            _logger?.LogError(ex, "HTTP request failed during license registration");
            return new LicenseRegistrationResult
            {
                Success = false,
                Message = $"Connection failed: {ex.Message}",
                Tier = null
            };
        }
        catch (TaskCanceledException)
        {
            // HttpClient throws TaskCanceledException both on its timeout and when
            // cancellationToken is cancelled, so an explicit cancellation is also reported as a
            // timeout. This catch has to come before the general Exception catch.
            _logger?.LogWarning("License registration request timed out");
            return new LicenseRegistrationResult
            {
                Success = false,
                Message = "Request timed out",
                Tier = null
            };
        }
        catch (Exception ex)
        {
            // Catches everything else, including JSON errors from a malformed 2xx body.
            _logger?.LogError(ex, "Unexpected error during license registration");
            return new LicenseRegistrationResult
            {
                Success = false,
                Message = $"Unexpected error: {ex.Message}",
                Tier = null
            };
        }
    }

    /// <summary>
    /// Fetches auth configuration from TunnelServer (Authority and ClientId).
    /// </summary>
    public async Task<AuthConfigResult> GetAuthConfigAsync(CancellationToken cancellationToken = default)
    {
        // This method never throws. Any failure, including cancellation, yields an empty Authority
        // and the default ClientId.
        try
        {
            var apiUrl = $"{_options.TunnelServerUrl.TrimEnd('/')}/api/v1/auth/config";
            // GetFromJsonAsync throws HttpRequestException on a non-success status, which lands in
            // the catch below.
            var response = await _httpClient.GetFromJsonAsync<AuthConfigResponse>(apiUrl, cancellationToken);

            // Each field falls back on its own, so a response that lacks only ClientId keeps its
            // Authority.
            return new AuthConfigResult
            {
                Authority = response?.Authority ?? string.Empty,
                ClientId = response?.ClientId ?? "xtunnel-cli"
            };
        }
        catch (Exception ex)
        {
            // Callers can tell this fallback apart only by the empty Authority.
            _logger?.LogError(ex, "Failed to fetch auth config from server");
            return new AuthConfigResult
            {
                Authority = string.Empty,
                ClientId = "xtunnel-cli"
            };
        }
    }

    /// <summary>
    /// Forcibly re-binds a license key that is already in use by another machine.
    /// Requires a valid OIDC bearer token from the calling user.
    /// </summary>
    public async Task<LicenseRegistrationResult> ForceRebindLicenseAsync(
        string secretKey,
        string bearerToken,
        string? hardwareThumbprint = null,
        CancellationToken cancellationToken = default)
    {
        // Both arguments are checked outside the try, so these exceptions propagate to the caller.
        if (string.IsNullOrWhiteSpace(secretKey))
            throw new ArgumentException("Secret key cannot be empty", nameof(secretKey));
        if (string.IsNullOrWhiteSpace(bearerToken))
            throw new ArgumentException("Bearer token cannot be empty", nameof(bearerToken));

        try
        {
            // Uses the same default thumbprint and request shape as RegisterLicenseAsync, so on
            // one machine both endpoints receive identical data.
            var thumbprint = hardwareThumbprint ?? GenerateHardwareThumbprint();
            var request = new RegisterClientRequest
            {
                HardwareThumbprint = thumbprint,
                SecretKey = secretKey,
                OsDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
                OsArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()
            };

            var apiUrl = $"{_options.TunnelServerUrl.TrimEnd('/')}/api/v1/client/register/force";
            // Putting the Authorization header on this single message keeps the bearer token off
            // the shared client's default headers.
            using var req = new HttpRequestMessage(HttpMethod.Post, apiUrl);
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
            req.Content = JsonContent.Create(request);

            var response = await _httpClient.SendAsync(req, cancellationToken);

            // Unlike RegisterLicenseAsync, this path returns HTTP failures without logging them.
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync(cancellationToken);
                return new LicenseRegistrationResult { Success = false, Message = $"HTTP {(int)response.StatusCode}: {error}", Tier = null };
            }

            var result = await response.Content.ReadFromJsonAsync<RegisterClientResponse>(cancellationToken);
            // A null-deserialized body maps to the same parse-failure result used in
            // RegisterLicenseAsync.
            return result is not null
                ? new LicenseRegistrationResult { Success = result.Success, Message = result.Message ?? string.Empty, Tier = result.Tier }
                : new LicenseRegistrationResult { Success = false, Message = "Failed to parse server response", Tier = null };
        }
        catch (HttpRequestException ex)
        {
            _logger?.LogError(ex, "HTTP request failed during force-rebind");
            return new LicenseRegistrationResult { Success = false, Message = $"Connection failed: {ex.Message}", Tier = null };
        }
        catch (TaskCanceledException)
        {
            // Cancellation and timeout are returned here without logging.
            return new LicenseRegistrationResult { Success = false, Message = "Request timed out", Tier = null };
        }
        catch (Exception ex)
        {
            // Catches JSON and other unexpected errors, mirroring the registration method.
            _logger?.LogError(ex, "Unexpected error during force-rebind");
            return new LicenseRegistrationResult { Success = false, Message = $"Unexpected error: {ex.Message}", Tier = null };
        }
    }

    /// <summary>
    /// Generates a hardware thumbprint from the local machine.
    /// Uses hostname + OS description, hashed with SHA256.
    /// </summary>
    /// <returns>Hardware thumbprint as hex string</returns>
    public static string GenerateHardwareThumbprint()
    {
        // The thumbprint depends only on the machine name and OS description. It changes if either
        // changes, and machines that share both produce the same value.
        var hostname = Environment.MachineName;
        var osDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription;

        // Combine hostname + OS description for uniqueness
        var combined = $"{hostname}_{osDescription}";

        // Hash for consistent format
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(combined));
        // SHA-256 gives 32 bytes, which Convert.ToHexString renders as 64 uppercase hex
        // characters.
        return Convert.ToHexString(hash);
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        // A second call returns immediately.
        if (_disposed) return;
        
        // A caller-supplied HttpClient is never disposed here.
        if (_ownsHttpClient)
            _httpClient.Dispose();
        // Set even when nothing was disposed, so later calls skip straight to the return.
        _disposed = true;
    }
}
