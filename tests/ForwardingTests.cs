using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Tunnel.ClientApp.Inspection;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Inspection;
using Tunnel.ClientCore.StateMachine;
using Tunnel.ClientCore.ViewModel;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Reconnect;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Telemetry;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel.Stubs;
using Tunnel2.ProxyEntry.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Xunit;

namespace Tunnel.Tests;

/// <summary>
/// Forwarding behind the licence check: the relay stand-in holds a session as a tunnel server would after
/// accepting a licence, and the client serves it from the negotiation and bootstrap the relay gives, through its
/// own mux pool, frame dispatch loop and backend workers (the part of StartAsync after the handshake).
/// </summary>
public sealed class ForwardingTests
{
    [Fact]
    public async Task HttpRequestReachesTheBackendAndItsResponseComesBack()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var backend = new LoopbackHttpServer(request =>
            (201, "echo:" + new StreamReader(request.InputStream).ReadToEnd()));
        await using var relay = new RelayStandIn(0, 0, 0);
        await relay.StartAsync(timeout.Token);
        var session = relay.AddSession(SessionProtocol.Http);
        var bus = new EventBus();
        var history = new InspectorHistoryStore(Path.Combine(Directory.CreateTempSubdirectory("xtunnel-history-").FullName, "history.jsonl"));
        using var recorder = InspectorHistoryRecorder.TryCreate(bus, InspectLevel.Meta, () => "web", history)!;
        var monitor = new TunnelStatusAggregator(new TunnelStateMachine(bus), bus, new TunnelClientOptions("127.0.0.1", 1, "127.0.0.1", backend.Port));
        monitor.Start();
        await using var served = await ServeAsync(relay, session, backend.Port, timeout.Token, bus);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        using var response = await http.PostAsync($"http://127.0.0.1:{relay.PublicHttpPort}/orders?id=7",
            new StringContent("order"), timeout.Token);

        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("echo:order", await response.Content.ReadAsStringAsync(timeout.Token));
        Assert.Equal(["POST /orders"], backend.Requests);
        while (monitor.GetSnapshot().RecentRequests.Count == 0) await Task.Delay(20, timeout.Token);
        var row = Assert.Single(monitor.GetSnapshot().RecentRequests);
        Assert.Equal(("POST", 201), (row.Method, row.StatusCode));
        recorder.Flush();
        Assert.Contains("\"path\":\"/orders\"", Assert.Single(File.ReadAllLines(history.FilePath)));
    }

    [Fact]
    public async Task TcpBytesEchoThroughThePublicPort()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var backend = new TcpListener(IPAddress.Loopback, 0);
        backend.Start();
        _ = Task.Run(async () =>
        {
            using var connection = await backend.AcceptTcpClientAsync(timeout.Token);
            var stream = connection.GetStream();
            var buffer = new byte[256];
            int read;
            while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
            }
        });
        await using var relay = new RelayStandIn(0, 0, 0);
        await relay.StartAsync(timeout.Token);
        var session = relay.AddSession(SessionProtocol.Tcp);
        await using var served = await ServeAsync(relay, session, ((IPEndPoint)backend.LocalEndpoint).Port, timeout.Token);

        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, session.PublicTcpPort!.Value, timeout.Token);
        var network = client.GetStream();
        await network.WriteAsync("ping over tcp"u8.ToArray(), timeout.Token);
        var echoed = new byte[13];
        await network.ReadExactlyAsync(echoed, timeout.Token);

        Assert.Equal("ping over tcp", Encoding.ASCII.GetString(echoed));
        backend.Stop();
    }

    [Fact]
    public async Task WebSocketUpgradeCarriesAMessageEachWay()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var backend = StandInWebHost.Create(0);
        backend.UseWebSockets();
        backend.Map("/ws", async (HttpContext context) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[256];
            var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
            await socket.SendAsync(Encoding.UTF8.GetBytes("echo:" + Encoding.UTF8.GetString(buffer, 0, received.Count)),
                WebSocketMessageType.Text, endOfMessage: true, context.RequestAborted);
            await socket.ReceiveAsync(buffer, context.RequestAborted); // the client's close
        });
        await backend.StartAsync(timeout.Token);
        await using var relay = new RelayStandIn(0, 0, 0);
        await relay.StartAsync(timeout.Token);
        var session = relay.AddSession(SessionProtocol.Http);
        await using var served = await ServeAsync(relay, session, StandInWebHost.BoundPort(backend), timeout.Token);

        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{relay.PublicHttpPort}/ws"), timeout.Token);
        await socket.SendAsync("hello"u8.ToArray(), WebSocketMessageType.Text, endOfMessage: true, timeout.Token);
        var buffer = new byte[256];
        var answer = await socket.ReceiveAsync(buffer, timeout.Token);

        Assert.Equal("echo:hello", Encoding.UTF8.GetString(buffer, 0, answer.Count));
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
    }

    /// <summary>
    /// The relay dropping the uplink fails the client's pool, which ends the session's dispatch loop; the
    /// session then fails as StartAsync's connection-failure signal makes it, and the runner attaches anew.
    /// </summary>
    [Fact]
    public async Task DroppedUplinkEndsTheSessionAndTheRunnerAttachesAgain()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await using var relay = new RelayStandIn(0, 0, 0);
        await relay.StartAsync(timeout.Token);
        var session = relay.AddSession(SessionProtocol.Http);
        var attempts = 0;
        var runner = new TunnelRunner("edge", async ct =>
        {
            Interlocked.Increment(ref attempts);
            await using var served = await ServeAsync(relay, session, 1, ct);
            await served.Loop.WaitAsync(ct);
            throw new IOException("The relay dropped the uplink");
        }, DefaultRetryPolicy.ShouldRetry, openTunnelScope: false);
        await using var supervisor = new TunnelSupervisor([runner]);
        _ = supervisor.RunAsync(timeout.Token);

        await session.Attached.WaitAsync(timeout.Token);
        await session.DropUplinkAsync();
        while (Volatile.Read(ref attempts) < 2 || !session.IsOnline)
        {
            await Task.Delay(50, timeout.Token);
        }

        Assert.Equal(TunnelRunnerState.Running, runner.State);
    }

    /// <summary>
    /// Serves <paramref name="session"/> as StartAsync does once the handshake is done: bootstrap, mux uplink with
    /// the relay's token, backend workers and the frame dispatch loop (TCP sessions with a TCP stream handler).
    /// </summary>
    private static async Task<ServedSession> ServeAsync(RelayStandIn relay, RelaySession session, int backendPort,
        CancellationToken cancellationToken, IEventBus? eventBus = null)
    {
        var negotiation = relay.Negotiation(session);
        var metadata = negotiation.TunnelMetadata!;
        var client = new TunnelClient(new TunnelClientOptions("127.0.0.1", 1, "127.0.0.1", backendPort,
            Protocol: metadata.Protocol, InspectLevel: InspectLevel.Meta), eventBus: eventBus);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var bootstrap = await new BootstrapClient(http, NullLogger<BootstrapClient>.Instance)
            .CallAsync(negotiation.BootstrapEndpoint!, metadata.TunnelId, string.Empty, cancellationToken);
        var mux = bootstrap.MuxTcpEndpoint!.Split(':');

        var stopping = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var pool = new MuxConnectionPool(NullLoggerFactory.Instance, TimeSpan.FromSeconds(5));
        pool.FrameReceived += client.OnFrameReceivedFromPool;
        pool.ConnectionFailed += client.OnConnectionFailedFromPool;
        pool.StreamFrameDeliveryAsync = client.EnqueueStreamFrameWithBackpressureAsync;
        Assert.True(await pool.ConnectAllAsync(mux[0], int.Parse(mux[1]), negotiation.Transport == TransportType.Tls,
            metadata.SessionId, bootstrap.Token!, metadata.PublicUrl is { } url ? new Uri(url).Authority : null,
            metadata.TunnelId, metadata.Protocol, "test-hardware", metadata.TcpPort, [], cancellationToken));
        await pool.StartAllLoopsAsync(stopping.Token);
        client.StartBackendWorkers(stopping.Token);
        var tcp = metadata.Protocol == SessionProtocol.Tcp
            ? new TcpStreamHandler("127.0.0.1", backendPort, pool, metadata.SessionId,
                new TunnelMetrics(null, new LimitEnforcer(SessionLimits.Default())), null, new TunnelCorrelationContext())
            : null;
        var loop = client.ProcessFramesLoopAsync(pool, metadata.SessionId, new ReverseProxyService("127.0.0.1", backendPort),
            tcp!, stopping.Token);
        return new ServedSession(client, pool, stopping, loop);
    }

    private sealed record ServedSession(TunnelClient Client, MuxConnectionPool Pool, CancellationTokenSource Stopping, Task Loop)
        : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await Stopping.CancelAsync();
            await Loop.WaitAsync(TimeSpan.FromSeconds(5)).ContinueWith(_ => { });
            await Pool.DisposeAsync();
            Client.Dispose();
            Stopping.Dispose();
        }
    }
}
