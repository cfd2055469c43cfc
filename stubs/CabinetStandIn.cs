// Stand-in for the cabinet's account access API (ZENLEZO_CABINET_URL; development default http://localhost:12012), with
// the paths AccessApiClient calls. It keeps its own state in memory: accounts linked by the signed-in user, machines and
// their SSH services that register creates and list/resolve return, agent credentials (a rotated credential is revoked).
// Refusals carry the error codes AccessErrorMessages maps. Bearer tokens are checked against the sign-in stand-in;
// connect tickets and presence come from the relay stand-in when it runs in the same process.
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Tunnel2.Contracts.Access;
using Tunnel2.TunnelServer.Client.Common;

namespace Tunnel.Stubs;

public sealed class CabinetStandIn(int port = CabinetStandIn.DefaultPort, SignInStandIn? signIn = null, RelayStandIn? relay = null, string? authority = null)
    : IAsyncDisposable
{
    public const int DefaultPort = 12012;

    private readonly object _gate = new();
    private readonly HashSet<string> _accounts = [];
    private readonly Dictionary<Guid, Machine> _machines = [];
    private WebApplication? _app;

    public int Port { get; private set; } = port;

    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var app = StandInWebHost.Create(Port);
        app.MapGet("/access/auth-config", () =>
            (authority ?? signIn?.Authority) is { } issuer
                ? Results.Json(new AuthConfigResult { Authority = issuer, ClientId = "xtunnel-cli" })
                : Error(503, "ACCESS_AUTH_NOT_CONFIGURED"));
        app.MapPost("/access/account", (HttpRequest request) => WithUser(request, user =>
        {
            lock (_gate) _accounts.Add(user);
            return Results.NoContent();
        }));
        app.MapGet("/access/machines", (HttpRequest request) => WithUser(request, user =>
        {
            lock (_gate)
                return Results.Json(new ListAccessMachinesResponse
                {
                    Machines = _machines.Values.Where(m => m.Owner == user).OrderBy(m => m.Name).Select(Describe).ToList()
                });
        }));
        app.MapPost("/access/machines", (HttpRequest request, RegisterAccessMachineRequest body) =>
            WithUser(request, user => Register(user, body)));
        app.MapGet("/access/machines/{name}", (HttpRequest request, string name) => WithUser(request, user =>
        {
            lock (_gate)
                return _machines.Values.FirstOrDefault(m => m.Owner == user && m.Name == name) is { } machine
                    ? Results.Json(new ResolveAccessMachineResponse { MachineId = machine.MachineId, Name = machine.Name, Services = [machine.Service] })
                    : Error(404, "MACHINE_NOT_FOUND");
        }));
        app.MapPost("/access/services/{tunnelId:guid}/connect", (HttpRequest request, Guid tunnelId) => WithUser(request, user =>
        {
            lock (_gate)
                if (!_machines.Values.Any(m => m.Owner == user && m.Service.TunnelId == tunnelId))
                    return Error(404, "SERVICE_NOT_FOUND");
            if (relay is null)
                return Error(503, "ACCESS_UNAVAILABLE");
            var expiresAt = DateTimeOffset.UtcNow.AddMinutes(5);
            return Results.Json(new ConnectAccessServiceResponse
            {
                RelayUrl = relay.SshRelayUrl(tunnelId).AbsoluteUri,
                Ticket = relay.IssueSshTicket(tunnelId, expiresAt),
                ExpiresAt = expiresAt
            });
        }));
        app.MapPost("/access/agent/permit", (AccessAgentPermitRequest body) =>
        {
            lock (_gate)
            {
                if (!_machines.TryGetValue(body.MachineId, out var machine))
                    return Error(404, "MACHINE_NOT_FOUND");
                if (machine.RevokedCredentials.Contains(body.CredentialId))
                    return Error(403, "CREDENTIAL_REVOKED");
                if (body.CredentialId != machine.CredentialId || !FixedTimeEquals(body.CredentialSecret, machine.CredentialSecret))
                    return Error(401, "AGENT_UNAUTHORIZED");
                if (body.TunnelId != machine.Service.TunnelId)
                    return Error(404, "SERVICE_NOT_FOUND");
                return Results.Json(new AccessAgentPermitResponse { Permit = NewSecret(), ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5) });
            }
        });

        await app.StartAsync(cancellationToken);
        _app = app;
        Port = StandInWebHost.BoundPort(app);
    }

    private IResult Register(string user, RegisterAccessMachineRequest body)
    {
        if (!AccessVocabulary.IsMachineName(body.Name) || body.MachineId == Guid.Empty || body.CredentialId == Guid.Empty
            || string.IsNullOrEmpty(body.CredentialSecret) || string.IsNullOrEmpty(body.LicenseId)
            || string.IsNullOrEmpty(body.BackendHost) || body.BackendPort is < 1 or > 65535)
            return Error(400, "INVALID_REQUEST");

        lock (_gate)
        {
            if (!_accounts.Contains(user))
                return Error(403, "USER_NOT_RESOLVED");
            if (_machines.Values.Any(m => m.Owner == user && m.Name == body.Name && m.MachineId != body.MachineId))
                return Error(409, "MACHINE_NAME_TAKEN");

            if (_machines.TryGetValue(body.MachineId, out var machine))
            {
                if (machine.Owner != user)
                    return Error(403, "MACHINE_REVOKED");
                if (machine.RevokedCredentials.Contains(body.CredentialId))
                    return Error(403, "CREDENTIAL_REVOKED");
                if (machine.LicenseId != body.LicenseId || machine.Service.BackendHost != body.BackendHost
                    || machine.Service.BackendPort != body.BackendPort)
                    return Error(409, "SERVICE_CONFIGURATION_CONFLICT");
                if (machine.CredentialId != body.CredentialId)
                    machine.RevokedCredentials.Add(machine.CredentialId);
            }
            else
            {
                machine = new Machine
                {
                    MachineId = body.MachineId,
                    Owner = user,
                    LicenseId = body.LicenseId,
                    Service = new AccessServiceDto
                    {
                        MachineId = body.MachineId,
                        TunnelId = Guid.NewGuid(),
                        ServiceKey = "ssh",
                        Kind = "ssh",
                        BackendHost = body.BackendHost,
                        BackendPort = body.BackendPort
                    }
                };
                _machines[body.MachineId] = machine;
            }

            machine.Name = body.Name;
            machine.CredentialId = body.CredentialId;
            machine.CredentialSecret = body.CredentialSecret;
            return Results.Json(new RegisterAccessMachineResponse { Machine = Describe(machine), Service = machine.Service });
        }
    }

    private AccessMachineDto Describe(Machine machine) => new()
    {
        MachineId = machine.MachineId,
        Name = machine.Name,
        Presence = relay?.IsOnline(machine.Service.TunnelId) == true ? "online" : "offline",
        Services = [machine.Service]
    };

    private IResult WithUser(HttpRequest request, Func<string, IResult> action) =>
        signIn?.Authenticate(request) is { } user ? action(user) : Results.StatusCode(401);

    private static IResult Error(int status, string code) =>
        Results.Json(new AccessErrorResponse { ErrorCode = code }, statusCode: status);

    private static bool FixedTimeEquals(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(System.Text.Encoding.UTF8.GetBytes(a), System.Text.Encoding.UTF8.GetBytes(b));

    private static string NewSecret() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }

    private sealed class Machine
    {
        public Guid MachineId { get; init; }
        public required string Owner { get; init; }
        public required string LicenseId { get; init; }
        public required AccessServiceDto Service { get; init; }
        public string Name { get; set; } = "";
        public Guid CredentialId { get; set; }
        public string CredentialSecret { get; set; } = "";
        public HashSet<Guid> RevokedCredentials { get; } = [];
    }
}
