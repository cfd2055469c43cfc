using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Tunnel.ClientCore.Access;
using Tunnel.ClientCore.Ssh;
using Tunnel.Stubs;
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
    private readonly int _relayPort = LoopbackHttpServer.FreePort();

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
                "/access/machines" => (200, "{\"machines\":[{\"name\":\"web\",\"presence\":\"online\",\"services\":[{\"kind\":\"ssh\"}]}]}"),
                var path when path == $"/access/services/{WebTunnel}/connect" => (200, $"{{\"relayUrl\":\"ws://127.0.0.1:{_relayPort}/ssh/{WebTunnel}\",\"ticket\":\"ticket-1\"}}"),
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

    private string AccessFile(string relayUrl, string key)
    {
        var file = Path.Combine(_home, "web.json");
        File.WriteAllText(file, $"{{\"version\":1,\"tunnelId\":\"{WebTunnel}\",\"relayUrl\":\"{relayUrl}\",\"key\":\"{key}\"}}");
        return file;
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
    public async Task Serve_ends_when_the_cabinet_refuses_the_machines_bind_permit()
    {
        Tunnel.ClientApp.Program.PrepareContainerIdentity();
        await using var server = new TunnelServerStandIn(SelfSignedCertificate.Create(), 0, 0);
        await server.StartAsync();
        using var _ = AppCommandRun.Environment(("XTUNNEL_INSECURE_TLS", "1"));
        new AccessStateStore(Path.Combine(_home, ".xtunnel")).SaveRegistration(new AccessRegistration(Guid.NewGuid(), Guid.NewGuid(),
            "secret", _cabinet.BaseUrl + "/", "web", WebTunnel, "localhost", 22, "127.0.0.1", server.ControlPort));

        var (code, output) = await RunAsync("access", "serve", "--monitor", "false").WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal(1, code);
        Assert.Contains("web: The cabinet refused this machine (HTTP 404, MACHINE_NOT_FOUND).", output);
    }

    [Fact]
    public async Task Register_reaches_the_licence_choice_and_the_licence_server_has_none()
    {
        Tunnel.ClientApp.Program.PrepareContainerIdentity();
        await using var server = new TunnelServerStandIn(SelfSignedCertificate.Create(), TunnelServerStandIn.DefaultControlPort, 0);
        await server.StartAsync();
        using var _ = AppCommandRun.Environment(("XTUNNEL_INSECURE_TLS", "1"));

        var (code, output) = await RunAsync("access", "--cabinet-url", _cabinet.BaseUrl, "register", "--name", "web")
            .WaitAsync(TimeSpan.FromSeconds(60));

        Assert.Equal(1, code);
        Assert.Contains("No licences are available", output);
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
    public async Task Ssh_to_an_account_machine_runs_openssh_with_the_machines_proxy_command()
    {
        var args = await WithFakeOpenSshAsync(async () =>
        {
            var (code, _) = await RunAsync("ssh", "alice@web", "--cabinet-url", _cabinet.BaseUrl);
            Assert.Equal(7, code);
        });

        Assert.Equal(["-o", $"ProxyCommand=xtunnel ssh --proxy-machine {WebTunnel} --cabinet-url {_cabinet.BaseUrl}", "-l", "alice", $"xtunnel-{WebTunnel}"], args);
    }

    [Fact]
    public async Task Connect_runs_openssh_with_the_access_file_as_proxy()
    {
        var file = AccessFile("ws://127.0.0.1:1/", "key");
        var args = await WithFakeOpenSshAsync(async () =>
        {
            var (code, _) = await RunAsync("ssh", "--connect", file, "--user", "alice", "--command", "uptime");
            Assert.Equal(7, code);
        });

        Assert.Equal(["-o", $"ProxyCommand=xtunnel ssh --proxy {file}", "-l", "alice", $"xtunnel-{WebTunnel}", "uptime"], args);
    }

    [Fact]
    public async Task Print_config_writes_a_host_block_that_proxies_through_the_access_file()
    {
        var file = AccessFile("ws://127.0.0.1:1/", "key");

        var (code, output) = await RunAsync("ssh", "--print-config", file);

        Assert.Equal(0, code);
        Assert.Contains($"Host xtunnel-{WebTunnel}", output);
        Assert.Contains($"  ProxyCommand xtunnel ssh --proxy {file}", output);
    }

    [Fact]
    public async Task Proxy_carries_ssh_bytes_both_ways_through_the_relay_with_the_access_file_the_private_host_wrote()
    {
        var host = new PrivateSshHost(Path.Combine(_home, "web.json"), "web");
        host.Save(new Uri($"ws://127.0.0.1:{_relayPort}/"), WebTunnel);
        var served = ServeRelayOnceAsync("Bearer " + PrivateSshAccessFile.Read(host.AccessFilePath!).Key);

        var output = await RunProxyAsync("ssh", "--proxy", host.AccessFilePath!);

        Assert.Equal("echo:SSH-2.0-test", output);
        await served;
    }

    [Fact]
    public async Task Proxy_machine_carries_ssh_bytes_through_the_relay_the_cabinet_names()
    {
        var served = ServeRelayOnceAsync("Bearer ticket-1");

        var output = await RunProxyAsync("ssh", "--proxy-machine", WebTunnel.ToString(), "--cabinet-url", _cabinet.BaseUrl);

        Assert.Equal("echo:SSH-2.0-test", output);
        await served;
    }

    /// <summary>Puts an <c>ssh</c> on PATH that records its arguments and exits 7, and returns what it was given.</summary>
    private async Task<string[]> WithFakeOpenSshAsync(Func<Task> run)
    {
        var bin = Directory.CreateDirectory(Path.Combine(_home, "bin")).FullName;
        var recorded = Path.Combine(_home, "ssh-args");
        File.WriteAllText(Path.Combine(bin, "ssh"), $"#!/bin/sh\nprintf '%s\\n' \"$@\" > '{recorded}'\nexit 7\n");
        File.SetUnixFileMode(Path.Combine(bin, "ssh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        using (AppCommandRun.Environment(("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"))))
            await run();
        return File.ReadAllLines(recorded);
    }

    /// <summary>
    /// The relay's SSH door for one connection: acknowledges the expected bearer with the private SSH capability, then
    /// answers everything the client sent, prefixed with "echo:", once the client has ended its side.
    /// </summary>
    private async Task ServeRelayOnceAsync(string bearer)
    {
        using var relay = new HttpListener();
        relay.Prefixes.Add($"http://127.0.0.1:{_relayPort}/");
        relay.Start();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var context = await relay.GetContextAsync().WaitAsync(timeout.Token);
        var authorized = context.Request.Url!.AbsolutePath == $"/ssh/{WebTunnel}" && context.Request.Headers["Authorization"] == bearer;
        using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        await socket.SendAsync(Encoding.UTF8.GetBytes(authorized ? "[\"private-ssh-v1\"]" : "{\"retryable\":false}"), WebSocketMessageType.Binary, true, timeout.Token);
        var stream = new SshWebSocketStream(socket);
        var received = await new StreamReader(stream).ReadToEndAsync(timeout.Token);
        await stream.WriteAsync(Encoding.UTF8.GetBytes("echo:" + received), timeout.Token);
        await stream.CompleteWritesAsync(timeout.Token);
        await socket.ReceiveAsync(new byte[16], timeout.Token);
    }

    /// <summary>Runs xtunnel as the ProxyCommand process OpenSSH would start: SSH bytes on stdin, the relay's answer on stdout.</summary>
    private static async Task<string> RunProxyAsync(params string[] args)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "xtunnel.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var proxy = Process.Start(start)!;
        _ = proxy.StandardError.ReadToEndAsync();
        await proxy.StandardInput.WriteAsync("SSH-2.0-test");
        proxy.StandardInput.Close();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var output = await proxy.StandardOutput.ReadToEndAsync(timeout.Token);
        await proxy.WaitForExitAsync(timeout.Token);
        Assert.Equal(0, proxy.ExitCode);
        return output;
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
