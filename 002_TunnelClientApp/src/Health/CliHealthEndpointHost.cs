using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Tunnel.ClientCore.Health;

namespace Tunnel.ClientApp.Health;

/// <summary>
/// Out-of-process health endpoint for xtunnel.exe.
/// Kubernetes / systemd / docker-compose wrappers PID-poll the process,
/// which breaks under atomic-swap updates — the new exe has a new PID
/// even though the service is up. This class binds an ASP.NET Core
/// Slim web host on <c>localhost:&lt;N&gt;</c> for the lifetime of the
/// CLI process, serves:
/// <list type="bullet">
///   <item><c>GET /healthz</c> — process is alive (future-proofs: any
///         X-Tunnel V1.x client exposes this).</item>
///   <item><c>GET /health/ready</c> — tunnel is in the Connected state
///         AND has a public endpoint; 503 otherwise.</item>
/// </list>
///
/// <para>
/// Port selection: opt-in via the <c>XTUNNEL_HEALTH_PORT</c> environment
/// variable. Unlike the legacy Tunnel.ClientService (default 5002), the
/// CLI is foreground-by-default — silent background HTTP listeners
/// surprise operators who never asked. The env-var gate keeps the
/// legacy behaviour available while letting CI / investigation flows
/// request the port explicitly.
/// </para>
///
/// <para>
/// Bind discipline: <see cref="IPAddress.Loopback"/> only. Never
/// <see cref="IPAddress.Any"/> — this is a machine-local diagnostic
/// surface, not a tunnel endpoint.
/// </para>
/// </summary>
internal sealed class CliHealthEndpointHost : IAsyncDisposable
{
    /// <summary>Env-var name readable at <see cref="TryStartAsync"/> time.</summary>
    public const string EnvVarName = "XTUNNEL_HEALTH_PORT";

    private readonly WebApplication _app;

    private CliHealthEndpointHost(WebApplication app)
    {
        _app = app;
    }

    /// <summary>
    /// Resolves <c>XTUNNEL_HEALTH_PORT</c>, binds a minimal Kestrel host
    /// to <c>127.0.0.1:&lt;port&gt;</c>, and returns a running instance.
    /// Returns <c>null</c> if the env var is unset (silent opt-out). With a supervised tunnel set
    /// (<paramref name="tunnels"/>), readiness is the set's: every tunnel running.
    /// </summary>
    public static async Task<CliHealthEndpointHost?> TryStartAsync(
        TunnelHealthState state,
        IMultiTunnelReadiness? tunnels = null,
        CancellationToken ct = default)
    {
        var port = ResolvePort();
        if (port is null)
        {
            return null;
        }

        // Minimal logging: the health host is a diagnostic side-car, not a
        // production service. Duplicating ASP.NET traces would obscure the real
        // tunnel logs. `WebApplication.CreateSlimBuilder` keeps startup overhead
        // small.
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(opts =>
        {
            // Loopback only. Bind failure is fatal — if port is taken we
            // throw and the caller logs it; the tunnel session continues
            // (health endpoint is best-effort).
            opts.Listen(IPAddress.Loopback, port.Value);
        });

        var app = builder.Build();

        // /healthz — static 200. Mirrors the ClientService snippet so
        // consumers can probe whichever client version they have.
        app.MapGet("/healthz", () => Results.Ok(new { status = "alive" }));

        // /health/ready — connected + public endpoint → 200; otherwise 503.
        // Response body is the same JSON CliHealthSnapshot record so a
        // human (`curl`) can see why readiness failed.
        app.MapGet("/health/ready", () =>
            tunnels is { IsMultiTunnel: true }
                ? tunnels.AllReady
                    ? Results.Ok(tunnels.Snapshot())
                    : Results.Json(tunnels.Snapshot(), statusCode: StatusCodes.Status503ServiceUnavailable)
                : state.IsHealthy
                ? Results.Ok(state.Snapshot())
                : Results.Json(state.Snapshot(), statusCode: StatusCodes.Status503ServiceUnavailable));

        // Kestrel.StartAsync returns once the listen sockets are bound and
        // accepting; we don't need RunAsync because we drive shutdown via
        // DisposeAsync when the CLI exits.
        try
        {
            await app.StartAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await app.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return new CliHealthEndpointHost(app);
    }

    /// <summary>
    /// Reads <c>XTUNNEL_HEALTH_PORT</c>; invalid or unset values return
    /// <c>null</c> (host stays disabled). Supports 1-65535 only; other
    /// values also return <c>null</c> and the host isn't started.
    /// </summary>
    internal static int? ResolvePort()
    {
        var raw = Environment.GetEnvironmentVariable(EnvVarName);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        if (!int.TryParse(raw, out var port) || port is <= 0 or > 65535)
        {
            // Silent disable mirrors the ClientService behaviour: we don't
            // want a typo in an env file to crash the whole CLI process at
            // startup. Operator sees the failure by checking whether the
            // endpoint responds.
            return null;
        }
        return port;
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        try
        {
            await _app.StopAsync().ConfigureAwait(false);
        }
        catch (OperationCanceledException) { /* shutdown race; fall through to Dispose */ }
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}
