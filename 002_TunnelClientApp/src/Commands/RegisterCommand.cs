/*
 * Registers a licence key with the tunnel server and binds it to a hardware thumbprint of this
 * machine, printing the tier on success and targeted hints on failure. With --force it first runs
 * the OAuth 2.0 device authorization grant against the identity provider the server advertises,
 * then passes the resulting access token to a force rebind instead of a plain registration. The
 * device flow reads the OIDC discovery document, starts device login, shows the user code, and
 * polls the token endpoint until a token arrives, an error ends it, or the code expires. Without a
 * key it only prints usage instructions and succeeds.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientApp.Commands.Settings;
using Tunnel.ClientCore.Infrastructure;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Client.Common;

namespace Tunnel.ClientApp.Commands;

/// <summary>
/// Registers the client with a secret key.
/// </summary>
internal sealed class RegisterCommand : AsyncCommand<RegisterCommandSettings>
{
    /// <summary>
    /// Only the two endpoints the device flow needs are mapped; both are nullable so a discovery
    /// document lacking either can be detected and reported instead of failing later.
    /// </summary>
    private sealed class OidcDiscovery
    {
        [JsonPropertyName("device_authorization_endpoint")]
        public string? DeviceAuthorizationEndpoint { get; init; }

        [JsonPropertyName("token_endpoint")]
        public string? TokenEndpoint { get; init; }
    }

    /// <summary>
    /// The initializers act as fallbacks when the server omits a field, so a response without
    /// expires_in or interval still gets a 300 second lifetime and a 5 second poll interval.
    /// </summary>
    private sealed class DeviceAuthResponse
    {
        [JsonPropertyName("device_code")]
        public string DeviceCode { get; init; } = string.Empty;

        [JsonPropertyName("user_code")]
        public string UserCode { get; init; } = string.Empty;

        [JsonPropertyName("verification_uri")]
        public string VerificationUri { get; init; } = string.Empty;

        [JsonPropertyName("expires_in")]
        public int ExpiresIn { get; init; } = 300;

        [JsonPropertyName("interval")]
        public int Interval { get; init; } = 5;
    }

    /// <summary>
    /// Shape of a successful token endpoint reply; only the access token is kept, since it is all
    /// the force rebind needs.
    /// </summary>
    private sealed class TokenResponse
    {
        [JsonPropertyName("access_token")]
        public string? AccessToken { get; init; }
    }

    /// <summary>
    /// Shape of a failed token endpoint reply; the error code decides whether polling continues,
    /// slows down or stops.
    /// </summary>
    private sealed class TokenErrorResponse
    {
        [JsonPropertyName("error")]
        public string? Error { get; init; }
    }

    /// <inheritdoc />
    public override async Task<int> ExecuteAsync(CommandContext context, RegisterCommandSettings settings)
    {
        AnsiConsole.MarkupLine("[bold cyan]=== Tunnel2 Client Registration ===[/]");
        AnsiConsole.WriteLine();

        // Generate thumbprint
        var thumbprintGenerator = new HardwareThumbprintGenerator();
        // Computed once up front so the same thumbprint is sent whether the key goes through a
        // plain registration or a force rebind.
        var thumbprint = thumbprintGenerator.Generate();

        // Show system info
        AnsiConsole.MarkupLine("[bold]System Information:[/]");
        AnsiConsole.WriteLine($"  OS: {System.Runtime.InteropServices.RuntimeInformation.OSDescription}");
        AnsiConsole.WriteLine($"  Architecture: {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
        AnsiConsole.WriteLine($"  CPU Cores: {Environment.ProcessorCount}");
        AnsiConsole.WriteLine();

        // Use server URL
        var serverConfig = settings.ServerUrl is not null
            ? ServerConfigurationFactory.CreateWithCustomUrl(settings.ServerUrl)
            : ServerConfigurationFactory.Create();
        // The API base URL is what the server client talks to and what the connectivity hints
        // print, while TunnelServerHost is only used in the example tunnel commands.
        var serverUrl = serverConfig.ApiBaseUrl;

        // A null or empty key skips all network work and falls through to the instructions, which
        // exit with 0.
        if (!string.IsNullOrEmpty(settings.Key))
        {
            AnsiConsole.MarkupLine($"[dim][[INFO]][/] Registering with secret key: {Markup.Escape(settings.Key)}");
            AnsiConsole.MarkupLine($"[dim][[INFO]][/] Server URL: {Markup.Escape(serverUrl)}");

            if (settings.Force)
            {
                AnsiConsole.MarkupLine("[yellow][[FORCE]][/] Force re-registration requested — account login required.");
            }

            AnsiConsole.WriteLine();

            // One client with a 30 second timeout serves both the tunnel server calls and every
            // identity provider request, including each token poll, and is disposed when this
            // branch ends.
            using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

            try
            {
                var options = new TunnelClientOptions
                {
                    TunnelServerUrl = serverUrl,
                    LicenseKey = settings.Key
                };

                using var client = new TunnelServerClient(options, httpClient);

                LicenseRegistrationResult result;
                if (settings.Force)
                {
                    // Force rebind requires an account access token — run the device auth flow first.
                    var accessToken = await RunDeviceAuthFlowAsync(client, httpClient);
                    // A null token means the device flow already printed why it failed, so only
                    // the exit code is left to set.
                    if (accessToken is null)
                        return 1;

                    result = await client.ForceRebindLicenseAsync(settings.Key, accessToken, thumbprint);
                }
                else
                {
                    result = await client.RegisterLicenseAsync(settings.Key, thumbprint);
                }

                if (result.Success)
                {
                    AnsiConsole.MarkupLine("[green]Registration successful![/]");
                    AnsiConsole.WriteLine($"   Tier: {result.Tier}");
                    AnsiConsole.WriteLine($"   Message: {result.Message}");
                    AnsiConsole.WriteLine();
                    AnsiConsole.WriteLine("You can now start tunneling:");
                    AnsiConsole.WriteLine("  zenlezo http 3000 --tunnel-host " + serverConfig.TunnelServerHost);
                    AnsiConsole.WriteLine("  zenlezo tcp 5432 --tunnel-host " + serverConfig.TunnelServerHost);
                    return 0;
                }
                else
                {
                    AnsiConsole.MarkupLine("[red]Registration failed![/]");
                    AnsiConsole.WriteLine($"   Message: {result.Message}");
                    AnsiConsole.WriteLine();

                    // Only this exact message text triggers the --force hint; any other failure
                    // gets the general troubleshooting list.
                    if (result.Message == "LicenseBoundToOtherDevice")
                    {
                        AnsiConsole.MarkupLine("[yellow]Hint:[/] This license is already activated on another device.");
                        AnsiConsole.WriteLine("  To transfer it here, run:");
                        AnsiConsole.WriteLine($"    zenlezo register {settings.Key} --force");
                    }
                    else
                    {
                        AnsiConsole.WriteLine("Troubleshooting:");
                        AnsiConsole.WriteLine("  - Make sure your secret key matches the one shown at https://cabinet.relay-service.example/licenses");
                        AnsiConsole.WriteLine($"  - Connectivity check: curl -sf {serverUrl}/health/live");
                    }
                    return 1;
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown by registration or by the device flow steps that are not
                // caught inside it, such as a failing GetAuthConfigAsync; the message is escaped
                // because brackets in it would otherwise be read as Spectre markup.
                AnsiConsole.MarkupLine($"[red]Registration error:[/] {Markup.Escape(ex.Message)}");
                AnsiConsole.WriteLine();
                AnsiConsole.WriteLine("Please check:");
                AnsiConsole.WriteLine("  - Your secret key at https://cabinet.relay-service.example/licenses");
                AnsiConsole.WriteLine($"  - Connectivity check: curl -sf {serverUrl}/health/live");
                AnsiConsole.WriteLine("  - Network connectivity");
                return 1;
            }
        }
        else
        {
            AnsiConsole.MarkupLine("[yellow][[NOTICE]][/] To register:");
            AnsiConsole.WriteLine("  1. Sign in / buy a license at https://relay-service.example");
            AnsiConsole.WriteLine("  2. Copy your secret key from https://cabinet.relay-service.example/licenses");
            AnsiConsole.WriteLine("  3. Run: zenlezo register <your-secret-key>");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim][[INFO]][/] Demo keys for testing:");
            AnsiConsole.WriteLine("  zenlezo register FREE_KEY         - Free tier");
            AnsiConsole.WriteLine("  zenlezo register PERSONAL_KEY     - Personal tier");
            AnsiConsole.WriteLine("  zenlezo register PROFESSIONAL_KEY - Professional tier");
            AnsiConsole.WriteLine("  zenlezo register BUSINESS_KEY     - Business tier");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim][[INFO]][/] For a custom server (production is the default):");
            AnsiConsole.WriteLine("  zenlezo register <key> --server-url https://server.relay-service.example");
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("[dim][[INFO]][/] To transfer a license to this device:");
            AnsiConsole.WriteLine("  zenlezo register <key> --force");
        }

        // Reached only from the no-key branch, since every path through the key branch returns its
        // own exit code.
        return 0;
    }

    /// <summary>
    /// Runs the OAuth 2.0 device authorization grant and returns an access token,
    /// or null if the flow could not be completed.
    /// </summary>
    private static async Task<string?> RunDeviceAuthFlowAsync(TunnelServerClient tunnelServerClient, HttpClient httpClient)
    {
        // Exceptions from this call are not caught here and surface through the general catch in
        // ExecuteAsync.
        var authConfig = await tunnelServerClient.GetAuthConfigAsync();
        if (string.IsNullOrWhiteSpace(authConfig.Authority))
        {
            AnsiConsole.MarkupLine("[red]Error:[/] Server has no Keycloak configured — --force is not available on this server.");
            return null;
        }

        // Trimming keeps the discovery path from getting a double slash when the authority ends in
        // one, so an authority ending in "/realms/x/" still yields
        // ".../realms/x/.well-known/openid-configuration".
        var authority = authConfig.Authority.TrimEnd('/');
        var clientId = authConfig.ClientId;

        // Resolve the device authorization and token endpoints from the OIDC discovery document.
        var discoveryUrl = authority + "/.well-known/openid-configuration";
        OidcDiscovery? discovery;
        try
        {
            // GetFromJsonAsync throws HttpRequestException for a non-success status,
            // TaskCanceledException on timeout and JsonException for a malformed body; a literal
            // null body yields null, which the endpoint check below turns into an error.
            discovery = await httpClient.GetFromJsonAsync<OidcDiscovery>(discoveryUrl);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            AnsiConsole.MarkupLine($"[red]Auth error:[/] Could not read the OIDC discovery document at {Markup.Escape(discoveryUrl)}: {Markup.Escape(ex.Message)}");
            return null;
        }

        var deviceAuthEndpoint = discovery?.DeviceAuthorizationEndpoint;
        var tokenEndpoint = discovery?.TokenEndpoint;
        if (string.IsNullOrWhiteSpace(deviceAuthEndpoint) || string.IsNullOrWhiteSpace(tokenEndpoint))
        {
            AnsiConsole.MarkupLine($"[red]Auth error:[/] The OIDC discovery document at {Markup.Escape(discoveryUrl)} does not advertise device_authorization_endpoint and/or token_endpoint. This server's identity provider does not support the device flow.");
            return null;
        }

        // Start device auth
        DeviceAuthResponse? deviceAuth;
        try
        {
            // The device request carries only the client id, so the token obtained is whatever the
            // identity provider grants that client by default.
            var form = new FormUrlEncodedContent([
                new KeyValuePair<string, string>("client_id", clientId)
            ]);
            using var resp = await httpClient.PostAsync(deviceAuthEndpoint, form);
            resp.EnsureSuccessStatusCode();
            deviceAuth = await resp.Content.ReadFromJsonAsync<DeviceAuthResponse>();
        }
        catch (Exception ex)
        {
            AnsiConsole.MarkupLine($"[red]Auth error:[/] Could not start device login: {Markup.Escape(ex.Message)}");
            return null;
        }

        // ReadFromJsonAsync returns null when the body is the JSON literal null, which would leave
        // no device code to poll with.
        if (deviceAuth is null)
        {
            AnsiConsole.MarkupLine("[red]Auth error:[/] Invalid response from auth server.");
            return null;
        }

        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[bold]Account login required:[/]");
        AnsiConsole.WriteLine($"  1. Open:  {deviceAuth.VerificationUri}");
        AnsiConsole.MarkupLine($"  2. Enter: [bold]{Markup.Escape(deviceAuth.UserCode)}[/]");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]Waiting for you to complete login in the browser...[/]");

        // Poll for token
        var expiresAt = DateTimeOffset.UtcNow.AddSeconds(deviceAuth.ExpiresIn);
        // The server's interval is raised to a floor of 5 seconds, so an interval of 2 becomes 5
        // while 10 stays 10.
        var pollInterval = TimeSpan.FromSeconds(Math.Max(deviceAuth.Interval, 5));

        // The deadline comes from expires_in; with the defaults of 300 and 5 seconds that allows
        // roughly 60 polls, and because the delay runs before each request, the first poll waits a
        // full interval.
        while (DateTimeOffset.UtcNow < expiresAt)
        {
            await Task.Delay(pollInterval);

            var tokenForm = new FormUrlEncodedContent([
                new KeyValuePair<string, string>("client_id", clientId),
                new KeyValuePair<string, string>("grant_type", "urn:ietf:params:oauth:grant-type:device_code"),
                new KeyValuePair<string, string>("device_code", deviceAuth.DeviceCode)
            ]);

            HttpResponseMessage tokenResp;
            try
            {
                tokenResp = await httpClient.PostAsync(tokenEndpoint, tokenForm);
            }
            catch
            {
                // A failed or timed out poll request is skipped rather than ending the flow, so
                // transient network trouble only costs one interval while the deadline still
                // bounds the loop.
                continue;
            }
            // Binding the response to a discard variable disposes it at the end of this iteration
            // on every path, including the continue statements below.
            using var _ = tokenResp;

            if (tokenResp.IsSuccessStatusCode)
            {
                var tokenData = await tokenResp.Content.ReadFromJsonAsync<TokenResponse>();
                // A success status without an access token does not return here and falls through
                // to error parsing.
                if (!string.IsNullOrWhiteSpace(tokenData?.AccessToken))
                {
                    AnsiConsole.MarkupLine("[green]Login successful![/]");
                    AnsiConsole.WriteLine();
                    return tokenData.AccessToken;
                }
            }

            // Check if still pending
            var errorBody = await tokenResp.Content.ReadFromJsonAsync<TokenErrorResponse>();
            var error = errorBody?.Error;

            // The user has not finished logging in yet, so the loop keeps polling at the current
            // interval.
            if (error == "authorization_pending")
                continue;
            if (error == "slow_down")
            {
                // Each slow_down adds 5 seconds permanently, so from a 5 second interval two such
                // replies lead to 10 and then 15 seconds between polls.
                pollInterval = pollInterval.Add(TimeSpan.FromSeconds(5));
                continue;
            }

            // Any other error code, or a body without one, ends the flow with no retry.
            AnsiConsole.MarkupLine($"[red]Auth error:[/] {Markup.Escape(errorBody?.Error ?? "unknown")}");
            return null;
        }

        // Reached once the device code's lifetime has passed without a token or a terminal error.
        AnsiConsole.MarkupLine("[red]Auth timed out.[/] Please try again.");
        return null;
    }
}
