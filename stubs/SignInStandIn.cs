// Stand-in for the account sign-in (the OIDC authority): the discovery document, device authorization and token
// endpoints of the device flow xtunnel drives (access login, register --force). Every device login is approved at once
// for one stand-in user; the tokens it hands out are random and known only to this process, which the cabinet and the
// tunnel server stand-ins check bearer tokens against.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Tunnel.Stubs;

public sealed class SignInStandIn(int port = SignInStandIn.DefaultPort) : IAsyncDisposable
{
    public const int DefaultPort = 12010;
    public const string Subject = "stand-in-user";

    private readonly ConcurrentDictionary<string, string> _accessTokens = new();
    private readonly ConcurrentDictionary<string, string> _refreshTokens = new();
    private readonly ConcurrentDictionary<string, string> _deviceCodes = new();
    private WebApplication? _app;

    public int Port { get; private set; } = port;

    /// <summary>The issuer URL; <c>/api/v1/auth/config</c> and the cabinet's auth configuration name it.</summary>
    public string Authority => $"http://127.0.0.1:{Port}";

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var app = StandInWebHost.Create(Port);
        app.MapGet("/.well-known/openid-configuration", () => Results.Json(new Dictionary<string, string>
        {
            ["issuer"] = Authority,
            ["device_authorization_endpoint"] = Authority + "/device",
            ["token_endpoint"] = Authority + "/token"
        }));
        app.MapPost("/device", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (string.IsNullOrEmpty(form["client_id"]))
            {
                return Results.Json(new Dictionary<string, string> { ["error"] = "invalid_client" }, statusCode: 400);
            }

            var deviceCode = NewSecret();
            _deviceCodes[deviceCode] = Subject; // approved at once
            return Results.Json(new Dictionary<string, object>
            {
                ["device_code"] = deviceCode,
                ["user_code"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)),
                ["verification_uri"] = Authority + "/device",
                ["expires_in"] = 600,
                ["interval"] = 1
            });
        });
        app.MapGet("/device", () => Results.Text("Stand-in sign-in: every device login is approved at once."));
        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string? subject = null;
            switch (form["grant_type"].ToString())
            {
                case "urn:ietf:params:oauth:grant-type:device_code":
                    _deviceCodes.TryRemove(form["device_code"].ToString(), out subject);
                    break;
                case "refresh_token":
                    _refreshTokens.TryRemove(form["refresh_token"].ToString(), out subject);
                    break;
                default:
                    return TokenError("unsupported_grant_type");
            }

            if (subject is null)
            {
                return TokenError("invalid_grant");
            }

            var accessToken = NewSecret();
            var refreshToken = NewSecret();
            _accessTokens[accessToken] = subject;
            _refreshTokens[refreshToken] = subject;
            return Results.Json(new Dictionary<string, object>
            {
                ["access_token"] = accessToken,
                ["refresh_token"] = refreshToken,
                ["token_type"] = "Bearer",
                ["expires_in"] = 3600
            });
        });

        await app.StartAsync(cancellationToken);
        _app = app;
        Port = StandInWebHost.BoundPort(app);
    }

    /// <summary>The signed-in subject of an <c>Authorization: Bearer</c> header, or null.</summary>
    public string? Authenticate(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
               && _accessTokens.TryGetValue(header["Bearer ".Length..].Trim(), out var subject)
            ? subject
            : null;
    }

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }

    private static IResult TokenError(string error) =>
        Results.Json(new Dictionary<string, string> { ["error"] = error }, statusCode: 400);

    private static string NewSecret() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
