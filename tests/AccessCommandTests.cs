using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Tunnel.ClientCore.Ssh;
using Tunnel2.Protocol.Mux;
using Xunit;

namespace Tunnel.Tests;

/// <summary>
/// The access commands and the ssh modes, run through the command table against a loopback cabinet that also plays the
/// sign-in authority (its device flow approves at once) and, for --proxy, a loopback relay SSH WebSocket.
/// </summary>
[Collection(AppCommandCollection.Name)]
public sealed class AccessCommandTests : IDisposable
{
    private static readonly Guid WebTunnel = Guid.Parse("5b8f7c1e-2d3a-4e5f-9a8b-0c1d2e3f4a5b");
    private readonly string _home = Directory.CreateTempSubdirectory("xtunnel-home-").FullName;
    private readonly IDisposable _environment;
    private readonly LoopbackHttpServer _cabinet;
    private string _machines = "[]";

    public AccessCommandTests()
    {
        _environment = AppCommandRun.Environment(("HOME", _home), ("TUNNEL_ENV", "Development"), ("ZENLEZO_CABINET_URL", null),
            ("ZENLEZO_AUTH_AUTHORITY", null), ("ZENLEZO_AUTH_CLIENT_ID", null));
        LoopbackHttpServer? self = null;
        _cabinet = self = new LoopbackHttpServer(request =>
        {
            var oidc = self!.BaseUrl + "/oidc";
            return request.Url!.AbsolutePath switch
            {
                "/access/auth-config" => (200, $"{{\"authority\":\"{oidc}\",\"clientId\":\"xtunnel-cli\"}}"),
                "/oidc/.well-known/openid-configuration" => (200, $"{{\"device_authorization_endpoint\":\"{oidc}/device\",\"token_endpoint\":\"{oidc}/token\"}}"),
                "/oidc/device" => (200, $"{{\"device_code\":\"dc\",\"user_code\":\"WXYZ-1234\",\"verification_uri\":\"{oidc}/activate\",\"expires_in\":60,\"interval\":1}}"),
                "/oidc/token" => (200, "{\"access_token\":\"account-token\",\"expires_in\":300}"),
                "/access/machines" => (200, $"{{\"machines\":{_machines}}}"),
                "/access/machines/web" => (200, $"{{\"name\":\"web\",\"services\":[{{\"serviceKey\":\"ssh\",\"kind\":\"ssh\",\"tunnelId\":\"{WebTunnel}\"}}]}}"),
                _ => (404, "{\"errorCode\":\"MACHINE_NOT_FOUND\"}"),
            };
        });
    }

    public void Dispose()
    {
        _cabinet.Dispose();
        _environment.Dispose();
        Directory.Delete(_home, recursive: true);
    }

    /// <summary>Runs the command table, capturing the console, stdout and stderr together.</summary>
    private static async Task<(int Code, string Output)> RunAsync(params string[] args)
    {
        var (stdout, stderr) = (Console.Out, Console.Error);
        var captured = new StringWriter();
        Console.SetOut(captured);
        Console.SetError(captured);
        try
        {
            var (code, output) = await AppCommandRun.RunAsync(args);
            return (code, output + captured);
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public async Task Login_signs_in_through_the_device_flow_and_caches_the_session()
    {
        var (code, output) = await RunAsync("access", "--cabinet-url", _cabinet.BaseUrl, "login");

        Assert.Equal(0, code);
        Assert.Contains("Code: WXYZ-1234", output);
        Assert.Contains("Account connected", output);
        Assert.True(File.Exists(Path.Combine(_home, ".xtunnel", "account-session.json")));
    }

    [Fact]
    public async Task List_prints_each_machine_with_its_presence_and_services()
    {
        _machines = "[{\"name\":\"web\",\"presence\":\"online\",\"services\":[{\"kind\":\"ssh\"}]}]";

        var (code, output) = await RunAsync("access", "--cabinet-url", _cabinet.BaseUrl, "list");

        Assert.Equal(0, code);
        Assert.Contains("web  online  ssh", output);
        Assert.Contains("GET /access/machines", _cabinet.Requests);
    }

    [Fact]
    public async Task Serve_without_a_registration_says_to_register_first()
    {
        var (code, output) = await RunAsync("access", "serve", "--monitor", "false");

        Assert.Equal(1, code);
        Assert.Contains("Register this machine first: xtunnel access register.", output);
    }

    [Fact]
    public async Task Ssh_config_prints_the_profile_of_an_account_machine()
    {
        var (code, output) = await RunAsync("access", "--cabinet-url", _cabinet.BaseUrl, "ssh-config", "alice@web");

        Assert.Equal(0, code);
        Assert.Contains($"Host xtunnel-{WebTunnel}", output);
        Assert.Contains("  User alice", output);
        Assert.Contains($"  ProxyCommand xtunnel ssh --proxy-machine {WebTunnel}", output);
    }

    [Fact]
    public async Task Ssh_to_an_unknown_account_machine_reports_the_cabinets_lookup_refusal()
    {
        var (code, output) = await RunAsync("ssh", "alice@db", "--cabinet-url", _cabinet.BaseUrl);

        Assert.Equal(1, code);
        Assert.Contains("SSH machine lookup failed (HTTP 404, MACHINE_NOT_FOUND)", output);
        Assert.Contains("GET /access/machines/db", _cabinet.Requests);
    }

    [Fact]
    public async Task Print_config_writes_a_host_block_that_proxies_through_the_access_file()
    {
        var file = Path.Combine(_home, "web.json");
        new PrivateSshAccessFile(PrivateSshAccessFile.CurrentVersion, new Uri($"ws://127.0.0.1:1/ssh/{WebTunnel}"), WebTunnel, "key").Write(file);

        var (code, output) = await RunAsync("ssh", "--print-config", file);

        Assert.Equal(0, code);
        Assert.Contains($"Host xtunnel-{WebTunnel}", output);
        Assert.Contains($"  ProxyCommand xtunnel ssh --proxy {file}", output);
    }

    [Fact]
    public async Task Proxy_carries_ssh_bytes_both_ways_through_the_relay()
    {
        var port = LoopbackHttpServer.FreePort();
        using var relay = new HttpListener();
        relay.Prefixes.Add($"http://127.0.0.1:{port}/");
        relay.Start();
        var served = Task.Run(async () =>
        {
            var context = await relay.GetContextAsync();
            var authorized = context.Request.Url!.AbsolutePath == $"/ssh/{WebTunnel}" && context.Request.Headers["Authorization"] == "Bearer file-key";
            using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
            await socket.SendAsync(Encoding.UTF8.GetBytes(authorized ? "[\"private-ssh-v1\"]" : "{\"retryable\":false}"), WebSocketMessageType.Binary, true, default);
            var stream = new SshWebSocketStream(socket);
            var received = await new StreamReader(stream).ReadToEndAsync();
            await stream.WriteAsync(Encoding.UTF8.GetBytes("echo:" + received));
            await stream.CompleteWritesAsync(default);
            await socket.ReceiveAsync(new byte[16], default);
        });
        var file = Path.Combine(_home, "web.json");
        new PrivateSshAccessFile(PrivateSshAccessFile.CurrentVersion, new Uri($"ws://127.0.0.1:{port}/ssh/{WebTunnel}"), WebTunnel, "file-key").Write(file);

        // The transport is stdin/stdout, so it runs as the ProxyCommand process OpenSSH would start.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "xtunnel.dll"), "ssh", "--proxy", file })
            start.ArgumentList.Add(arg);
        using var proxy = Process.Start(start)!;
        await proxy.StandardInput.WriteAsync("SSH-2.0-test");
        proxy.StandardInput.Close();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var output = await proxy.StandardOutput.ReadToEndAsync(timeout.Token);
        await proxy.WaitForExitAsync(timeout.Token);

        Assert.Equal("echo:SSH-2.0-test", output);
        Assert.Equal(0, proxy.ExitCode);
        await served.WaitAsync(timeout.Token);
    }

    [Theory]
    [InlineData("Choose one SSH mode", "ssh", "--private", "--connect", "f.json")]
    [InlineData("Use a local port or user@machine for SSH.", "ssh", "bad@")]
    [InlineData("--cabinet-url requires account SSH.", "ssh", "--cabinet-url", "http://127.0.0.1:1")]
    [InlineData("Invalid account API URL.", "ssh", "alice@web", "--cabinet-url", "notaurl")]
    [InlineData("--access-file requires --private.", "ssh", "--access-file", "f.json")]
    [InlineData("Tunnel publishing options cannot be used with a private SSH connection file.", "ssh", "--proxy", "f.json", "--name", "x")]
    [InlineData("--region 'eu' cannot be applied and was refused.", "ssh", "--private", "--region", "eu")]
    [InlineData("Use user@machine for SSH.", "access", "ssh-config", "web")]
    public async Task Settings_refuse_what_cannot_run(string message, params string[] args)
    {
        var (code, output) = await RunAsync(args);

        Assert.NotEqual(0, code);
        Assert.Contains(message, output);
    }
}
