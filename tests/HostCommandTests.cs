using System.Net;
using System.Net.Sockets;
using Tunnel.ClientApp.Health;
using Tunnel.ClientApp.Inspection;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Health;
using Tunnel.ClientCore.Inspection;
using Tunnel.Stubs;
using Xunit;

namespace Tunnel.Tests;

/// <summary>
/// The tunnel commands (http, tcp, tunnels, start) through the command table: what they refuse before any server
/// is asked, and how a refusal of the licence stand-in reaches the user.
/// </summary>
[Collection(AppCommandCollection.Name)]
public sealed class HostCommandTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("xtunnel-home-").FullName;
    private readonly IDisposable _environment;

    public HostCommandTests() => _environment = AppCommandRun.Environment(("HOME", _home));

    public void Dispose()
    {
        _environment.Dispose();
        Directory.Delete(_home, recursive: true);
    }

    /// <summary>Runs the command table with the process console captured, as the tunnel's log writes to it.</summary>
    private static async Task<(int Code, string Output, string Error)> Run(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (captured, error) = (new StringWriter(), new StringWriter());
        Console.SetOut(captured);
        Console.SetError(error);
        try
        {
            var (code, output) = await AppCommandRun.RunAsync(args);
            return (code, output + captured, error.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(90);

    private static async Task<TunnelServerStandIn> TunnelServer()
    {
        Tunnel.ClientApp.Program.PrepareContainerIdentity();
        var server = new TunnelServerStandIn(SelfSignedCertificate.Create(), 0, 0);
        await server.StartAsync();
        return server;
    }

    private static string[] Server(TunnelServerStandIn server) =>
        ["--tunnel-host", "127.0.0.1", "--tunnel-port", server.ControlPort.ToString()];

    [Fact]
    public async Task Http_runs_to_the_licence_refusal_and_ends_with_it()
    {
        await using var server = await TunnelServer();
        using var _ = AppCommandRun.Environment(("XTUNNEL_HEALTH_PORT", null));

        var (code, output, error) = await Run(["http", "8080", .. Server(server), "--insecure-tls", "--license", "KEY-1"]).WaitAsync(Bound);

        // The monitor owns the terminal: the refusal shows in its log, and once it has stopped, on stderr.
        Assert.Equal(1, code);
        Assert.Contains("LicenseNotActive: The licence is not active on", output);
        Assert.Contains("[REFUSED] http:localhost:8080: Server rejected connection: The licence is not active on this server.", error);
    }

    [Fact]
    public async Task Tcp_in_plain_mode_logs_the_refusal_and_ends_with_it()
    {
        await using var server = await TunnelServer();
        using var _ = AppCommandRun.Environment(("TUNNEL_ENV", "Development"), ("XTUNNEL_INSECURE_TLS", "1"));

        var (code, output, error) = await Run(["tcp", "5432", .. Server(server), "--license", "KEY-1", "--output-mode", "plain"]).WaitAsync(Bound);

        Assert.Equal(1, code);
        Assert.Contains("[tcp:localhost:5432] Error: The licence is not active on this server.", error);
        Assert.Contains("[REFUSED] tcp:localhost:5432:", error);
        Assert.DoesNotContain("The licence is not active", output);
    }

    [Theory]
    [InlineData("ssh", "2222")]
    [InlineData("ssh", "2222", "--private")]
    public async Task Ssh_share_runs_to_the_licence_refusal_and_ends_with_it(params string[] args)
    {
        await using var server = await TunnelServer();
        using var _ = AppCommandRun.Environment(("TUNNEL_ENV", "Development"), ("XTUNNEL_INSECURE_TLS", "1"));

        var (code, _, error) = await Run([.. args, .. Server(server), "--license", "KEY-1", "--output-mode", "plain"]).WaitAsync(Bound);

        Assert.Equal(1, code);
        Assert.Contains("The licence is not active on this server.", error);
    }

    [Fact]
    public async Task Tunnels_reports_that_this_computer_has_no_licence()
    {
        await using var server = await TunnelServer();

        var (code, output, _) = await Run(["tunnels", .. Server(server), "--insecure-tls"]).WaitAsync(Bound);

        Assert.Equal(1, code);
        Assert.Contains("This computer has no licence on this server.", output);
    }

    [Fact]
    public async Task Start_starts_the_enabled_tunnels_of_the_set_and_not_the_stopped_one()
    {
        await using var server = await TunnelServer();
        var dir = Directory.CreateTempSubdirectory("xtunnel-start-").FullName;
        try
        {
            var config = Path.Combine(dir, "tunnels.yml");
            File.WriteAllText(config, $"""
                version: 1
                defaults:
                  license: KEY-1
                  tunnel-host: 127.0.0.1
                  tunnel-port: {server.ControlPort}
                tunnels:
                - name: web
                  backend: localhost:3000
                - name: db
                  protocol: tcp
                  backend: localhost:5432
                - name: old
                  backend: localhost:4000
                  enabled: false
                """);
            using var _ = AppCommandRun.Environment(("TUNNEL_ENV", "Development"), ("XTUNNEL_INSECURE_TLS", "1"));

            var (code, output, error) = await Run("start", "--config", config).WaitAsync(Bound);

            Assert.Equal(1, code);
            Assert.Contains("[web] Error: The licence is not active on this server.", output);
            Assert.Contains("[db] Error: The licence is not active on this server.", output);
            Assert.Contains("[REFUSED] web:", error);
            Assert.Contains("[REFUSED] db:", error);
            Assert.Contains("[STOPPED] old is stopped and not started", output);
            Assert.DoesNotContain("[old]", output);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public async Task The_health_endpoint_is_alive_at_once_and_ready_only_while_the_tunnel_is_connected()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var _ = AppCommandRun.Environment(("XTUNNEL_HEALTH_PORT", port.ToString()));
        var bus = new EventBus();
        using var state = new TunnelHealthState(bus);
        await using var endpoint = await CliHealthEndpointHost.TryStartAsync(state);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(10) };

        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("/healthz")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await http.GetAsync("/health/ready")).StatusCode);

        bus.Publish(new TunnelStateChanged { OldState = TunnelState.Connecting, NewState = TunnelState.Connected });
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!state.IsHealthy && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        var ready = await http.GetAsync("/health/ready");
        Assert.Equal(HttpStatusCode.OK, ready.StatusCode);
        Assert.Contains("\"state\":\"Connected\"", await ready.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task The_inspector_history_keeps_each_completed_request_without_its_query_below_headers()
    {
        var dir = Directory.CreateTempSubdirectory("xtunnel-history-").FullName;
        try
        {
            var bus = new EventBus();
            Assert.Null(InspectorHistoryRecorder.TryCreate(bus, InspectLevel.Off, () => "web"));

            var store = new InspectorHistoryStore(Path.Combine(dir, "history.jsonl"));
            using (var recorder = InspectorHistoryRecorder.TryCreate(bus, InspectLevel.Meta, () => "web", store)!)
            {
                bus.Publish(new HttpRequestCompletedMeta
                {
                    Method = "GET", Path = "/orders?token=secret", StatusCode = 200, DurationMs = 12, BytesIn = 3, BytesOut = 5
                });
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (recorder.QueuedCount == 0 && !File.Exists(store.FilePath) && DateTime.UtcNow < deadline)
                    await Task.Delay(20);
            }

            var line = Assert.Single(File.ReadAllLines(store.FilePath));
            Assert.Contains("\"tunnel\":\"web\"", line);
            Assert.Contains("\"path\":\"/orders\"", line);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Theory]
    [InlineData(1, "[REFUSED] --region 'eu' cannot be applied", "http", "8080", "--region", "eu")]
    [InlineData(1, "[REFUSED] --region 'eu' cannot be applied", "tcp", "5432", "--region", "eu")]
    [InlineData(1, "--allow rejected: not valid CIDR(s): 10.0.0.0/33", "http", "8080", "--allow", "10.0.0.0/33")]
    [InlineData(-1, "Invalid --local format: 'backend'", "http", "8080", "--local", "backend")]
    [InlineData(-1, "--force cannot be combined with --tunnel-id", "tcp", "5432", "--force", "--tunnel-id", "3f2504e0-4f89-11d3-9a0c-0305e82c3301")]
    public async Task Options_the_tunnel_cannot_run_with_are_refused_before_any_server_is_asked(int exitCode, string message, params string[] args)
    {
        var (code, output, error) = await Run(args);

        Assert.Equal(exitCode, code);
        Assert.Contains(message, output + error);
    }

    [Fact]
    public void A_misspelt_option_is_refused_with_the_advisors_suggestion()
    {
        var stderr = Console.Error;
        var captured = new StringWriter();
        Console.SetError(captured);
        try
        {
            Assert.Equal(1, Tunnel.ClientApp.Program.Main(["http", "8080", "--regoin", "eu"]));
        }
        finally
        {
            Console.SetError(stderr);
        }

        Assert.Contains("Unknown option --regoin.", captured.ToString());
        Assert.Contains("Did you mean --region?", captured.ToString());
    }
}
