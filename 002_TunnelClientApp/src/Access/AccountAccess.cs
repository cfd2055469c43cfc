/*
 * Connects this client to an account cabinet: it picks the cabinet address, gets an account token,
 * registers this machine for SSH access and looks up its SSH service. The constructor builds one
 * HttpClient that the API client and each token helper share, plus the state store that keeps the
 * registration on disk. RegisterAsync gets a token and ensures the account, checks the licence
 * secret against the tunnel server's licences, creates or reuses the stored registration, sends it
 * and saves the server's answer. Dispose releases the shared HttpClient, so it must follow all
 * calls.
 */
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Spectre.Console;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Access;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Lifecycle;
using Tunnel.ClientCore.Transport.Tls;
using Tunnel.ClientApp.Configuration;
using Tunnel2.Contracts.Access;

namespace Tunnel.ClientApp.Access;

internal sealed class AccountAccess : IDisposable
{
    internal readonly AccessStateStore Store;
    internal readonly AccessApiClient Api;
    internal readonly Uri Cabinet;
    /// <summary>
    /// Certificate checks come from ServerCertificateValidation, with the relaxed mode chosen by
    /// DevTls from the environment; the 30-second timeout applies to every request.
    /// </summary>
    internal readonly HttpClient Http = new(ServerCertificateValidation.ForHttp(DevTls.InsecureFromEnvironment()))
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    public AccountAccess(string? cabinetUrl = null, string? stateDirectory = null)
    {
        // Address order: explicit argument, then ZENLEZO_CABINET_URL, then the local address when
        // TUNNEL_ENV is exactly "Development", else the built-in cabinet address; ValidateBaseUri
        // checks whichever wins.
        Cabinet = AccessApiClient.ValidateBaseUri(cabinetUrl
                                                  ?? Environment.GetEnvironmentVariable("ZENLEZO_CABINET_URL")
                                                  ?? (Environment.GetEnvironmentVariable("TUNNEL_ENV") == "Development"
                                                      ? "http://localhost:12012"
                                                      : "https://cabinet.service.example/api"));
        // With no directory given, registration state lives in CliAutoTunnel.StateDirectory.
        Store = new(stateDirectory ?? CliAutoTunnel.StateDirectory);
        Api = new(Http, Cabinet);
    }

    public async Task<string> TokenAsync(CancellationToken ct, bool interactive = true, IAnsiConsole? console = null, bool forceRefresh = false)
    {
        var authority = Environment.GetEnvironmentVariable("ZENLEZO_AUTH_AUTHORITY");
        var clientId = Environment.GetEnvironmentVariable("ZENLEZO_AUTH_CLIENT_ID");
        // Setting either variable switches to environment-driven login, and then both must be
        // non-blank or an InvalidOperationException is thrown.
        if (authority is not null || clientId is not null)
        {
            if (string.IsNullOrWhiteSpace(authority) || string.IsNullOrWhiteSpace(clientId))
                throw new InvalidOperationException("Set both ZENLEZO_AUTH_AUTHORITY and ZENLEZO_AUTH_CLIENT_ID.");
            // The result is discarded, so only the check on the authority matters here.
            AccessApiClient.ValidateBaseUri(authority);
            return await new AccountAuth(Http, Store).GetTokenAsync(authority, clientId,
                interactive ? (login, _) =>
                {
                    var c = console ?? AnsiConsole.Console;
                    c.MarkupLine("[bold cyan]Account login[/]");
                    c.WriteLine($"Open: {login.VerificationUri}");
                    c.WriteLine($"Code: {login.UserCode}");
                    return Task.CompletedTask;
                } : null, ct, forceRefresh);
        }
        // Without overrides, authority and client id come from the cabinet, and a blank value in
        // either stops login.
        var config = await Api.GetAuthConfigAsync(ct);
        if (string.IsNullOrWhiteSpace(config.Authority) || string.IsNullOrWhiteSpace(config.ClientId))
            throw new InvalidOperationException("Account login is not configured on this server.");
        return await new AccountAuth(Http, Store).GetTokenAsync(config.Authority, config.ClientId,
            interactive ? (login, _) =>
            {
                var c = console ?? AnsiConsole.Console;
                c.MarkupLine("[bold cyan]Account login[/]");
                c.WriteLine($"Open: {login.VerificationUri}");
                c.WriteLine($"Code: {login.UserCode}");
                return Task.CompletedTask;
            } : null, ct, forceRefresh);
    }

    public async Task<AccessRegistration> RegisterAsync(string name, string licenseSecret, string host, int port, string tunnelHost, int tunnelPort, CancellationToken ct, IAnsiConsole? console = null)
    {
        // The name is normalized before any network call, and the same normalized value is used in
        // the new registration and the request.
        var nameResult = AccessVocabulary.NormalizeName(name);
        var token = await TokenAsync(ct, console: console);
        await Api.EnsureAccountAsync(token, ct);
        // The secret must exactly match a licence the tunnel server reports; a null or
        // non-matching list gives LicenceNotActivated.
        var licenses = await new LicenseResolver(new TunnelClientOptions(tunnelHost, tunnelPort, host, port, InsecureTls: DevTls.InsecureFromEnvironment())).GetAvailableLicensesAsync(ct);
        var license = licenses?.FirstOrDefault(l => l.LicenseSecret == licenseSecret)
                      ?? throw new AccessSetupException(AccessSetupError.LicenceNotActivated);
        // A first run creates a machine identity, a credential id and secret, and default backend
        // and tunnel values that are replaced after a successful response.
        var registration = Store.Registration
                           ?? new AccessRegistration(MachineIdentity.GetOrCreate(Store.DirectoryPath), Guid.NewGuid(), NewCredential(), Cabinet.AbsoluteUri, nameResult, null, "localhost", 22, "relay.service.example", ServerConfigurationFactory.DefaultTunnelServerPort);
        // A registration made against another cabinet is refused; trailing slashes are ignored, so
        // ".../api/" matches ".../api".
        if (registration.CabinetUrl.TrimEnd('/') != Cabinet.AbsoluteUri.TrimEnd('/'))
            throw new AccessSetupException(AccessSetupError.CabinetMismatch);
        if (Store.Registration is null)
            Store.SaveRegistration(registration);                      // regenerate once, persist BEFORE it's sent over the wire
        var request = new RegisterAccessMachineRequest
        {
            MachineId = registration.MachineId,
            Name = nameResult,
            LicenseId = license.LicenseId,
            CredentialId = registration.CredentialId,
            CredentialSecret = registration.CredentialSecret,
            BackendHost = host,
            BackendPort = port,
            OperatingSystem = RuntimeInformation.OSDescription,
            AgentVersion = ClientReleaseInfo.Version,
        };
        RegisterAccessMachineResponse response;
        // When the cabinet reports the credential revoked, a fresh id and secret are saved first
        // and the request is retried once; a second failure propagates.
        try { response = await Api.RegisterAsync(request, token, ct); }
        catch (AccessApiException e) when (e.ErrorCode == "CREDENTIAL_REVOKED")
        {
            registration = registration with { CredentialId = Guid.NewGuid(), CredentialSecret = NewCredential() };
            Store.SaveRegistration(registration);
            request.CredentialId = registration.CredentialId;
            request.CredentialSecret = registration.CredentialSecret;
            response = await Api.RegisterAsync(request, token, ct);
        }
        // The response must echo this machine id in both machine and service, with a non-empty
        // tunnel id and kind "ssh", or nothing from it is saved.
        if (response.Machine.MachineId != registration.MachineId
            || response.Service.MachineId != registration.MachineId
            || response.Service.TunnelId == Guid.Empty
            || response.Service.Kind != "ssh")
            throw new InvalidDataException("Invalid SSH registration response.");
        // Name and backend come from the server, while the tunnel host and port are the caller's
        // values.
        registration = registration with
        {
            Name = response.Machine.Name,
            TunnelId = response.Service.TunnelId,
            BackendHost = response.Service.BackendHost,
            BackendPort = response.Service.BackendPort,
            TunnelHost = tunnelHost,
            TunnelPort = tunnelPort
        };
        Store.SaveRegistration(registration);
        return registration;
    }

    public async Task<AccessServiceDto> ResolveServiceAsync(string name, CancellationToken ct)
    {
        // The token is requested with interactive login allowed, so this call may print login
        // instructions.
        var response = await Api.ResolveAsync(name, await TokenAsync(ct), ct);
        // Exactly one ssh service is expected: none gives SshNotConfigured, and SingleOrDefault
        // throws on more than one.
        return response.Services.SingleOrDefault(s => s.ServiceKey == "ssh" && s.Kind == "ssh")
               ?? throw new AccessSetupException(AccessSetupError.SshNotConfigured);
    }

    /// <summary>
    /// 32 random bytes encode to 44 base64 characters with one '=', so the URL-safe result is 43
    /// characters.
    /// </summary>
    private static string NewCredential() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public void Dispose() => Http.Dispose();
}
