using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Tunnel.ClientCore.Access;

/// <summary>
/// Account sign-in with the OIDC device authorization flow against the authority, with the session cached in the
/// <see cref="AccessStateStore"/>. A cached access token is reused while it is fresh, a refresh token renews it, and only
/// then is the user asked to approve a new device login.
/// </summary>
public sealed class AccountAuth(HttpClient http, AccessStateStore store)
{
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(30);

    public async Task<string> GetTokenAsync(string authority, string clientId, Func<AccountLogin, CancellationToken, Task>? login, CancellationToken ct, bool forceRefresh = false)
    {
        authority = authority.TrimEnd('/');
        var cached = store.Token;
        if (cached is not null && (cached.Authority != authority || cached.ClientId != clientId))
        {
            cached = null;
        }

        if (!forceRefresh && cached is not null && cached.ExpiresAt > DateTimeOffset.UtcNow + ExpirySkew)
        {
            return cached.AccessToken;
        }

        var discovery = await http.GetFromJsonAsync<OidcDiscovery>(authority + "/.well-known/openid-configuration", ct)
                        ?? throw new InvalidDataException("Empty OIDC discovery document.");
        if (string.IsNullOrWhiteSpace(discovery.TokenEndpoint) || string.IsNullOrWhiteSpace(discovery.DeviceAuthorizationEndpoint))
        {
            throw new InvalidOperationException("Account login is not configured on this server.");
        }

        if (cached?.RefreshToken is { } refreshToken)
        {
            using var refreshed = await http.PostAsync(discovery.TokenEndpoint, new FormUrlEncodedContent([
                new("client_id", clientId),
                new("grant_type", "refresh_token"),
                new("refresh_token", refreshToken)
            ]), ct);
            var token = refreshed.IsSuccessStatusCode ? await refreshed.Content.ReadFromJsonAsync<TokenResponse>(ct) : null;
            if (!string.IsNullOrWhiteSpace(token?.AccessToken))
            {
                return Save(authority, clientId, token, refreshToken);
            }
        }

        if (login is null)
        {
            throw new InvalidOperationException("Account login required. Run xtunnel access login.");
        }

        using var started = await http.PostAsync(discovery.DeviceAuthorizationEndpoint, new FormUrlEncodedContent([
            new("client_id", clientId),
            new("scope", "openid offline_access")
        ]), ct);
        started.EnsureSuccessStatusCode();
        var device = await started.Content.ReadFromJsonAsync<DeviceAuthResponse>(ct)
                     ?? throw new InvalidDataException("Empty device authorization response.");
        await login(new AccountLogin(device.VerificationUri, device.UserCode), ct);

        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(device.ExpiresIn > 0 ? device.ExpiresIn : 600);
        var interval = TimeSpan.FromSeconds(device.Interval > 0 ? device.Interval : 5);
        while (DateTimeOffset.UtcNow < expiresAt)
        {
            await Task.Delay(interval, ct);
            using var polled = await http.PostAsync(discovery.TokenEndpoint, new FormUrlEncodedContent([
                new("client_id", clientId),
                new("grant_type", "urn:ietf:params:oauth:grant-type:device_code"),
                new("device_code", device.DeviceCode)
            ]), ct);
            var token = await polled.Content.ReadFromJsonAsync<TokenResponse>(ct);
            if (polled.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(token?.AccessToken))
            {
                return Save(authority, clientId, token, null);
            }

            switch (token?.Error)
            {
                case "authorization_pending":
                    continue;
                case "slow_down":
                    interval += TimeSpan.FromSeconds(5);
                    continue;
                default:
                    throw new InvalidOperationException($"Account login failed: {token?.Error ?? "HTTP " + (int)polled.StatusCode}.");
            }
        }

        throw new InvalidOperationException("Account login timed out. Run xtunnel access login again.");
    }

    private string Save(string authority, string clientId, TokenResponse token, string? previousRefreshToken)
    {
        store.SaveToken(new AccountToken(authority, clientId, token.AccessToken!, token.RefreshToken ?? previousRefreshToken,
            DateTimeOffset.UtcNow.AddSeconds(token.ExpiresIn > 0 ? token.ExpiresIn : 300)));
        return token.AccessToken!;
    }

    private sealed class OidcDiscovery
    {
        [JsonPropertyName("device_authorization_endpoint")]
        public string? DeviceAuthorizationEndpoint { get; init; }

        [JsonPropertyName("token_endpoint")]
        public string? TokenEndpoint { get; init; }
    }

    private sealed class DeviceAuthResponse
    {
        [JsonPropertyName("device_code")]
        public string DeviceCode { get; init; } = "";

        [JsonPropertyName("user_code")]
        public string UserCode { get; init; } = "";

        [JsonPropertyName("verification_uri")]
        public string VerificationUri { get; init; } = "";

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; init; }

        [JsonPropertyName("interval")]
        public int Interval { get; init; }
    }

    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; init; }

        [JsonPropertyName("refresh_token")]
        public string? RefreshToken { get; init; }

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; init; }

        [JsonPropertyName("error")]
        public string? Error { get; init; }
    }
}
