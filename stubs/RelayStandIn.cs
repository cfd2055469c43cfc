// Stand-in for the relay (proxy entry). It stands behind the licence check: it serves only sessions that were added to
// it (RelayStandIn.AddSession, as a tunnel server would after accepting a licence; the stand-in tunnel server never
// does), so tests of forwarding and of `ssh --proxy` begin here, in-process. It serves:
//  * GET /bootstrap?tunnelId=&licenseId= | ?sessionId=  -> BootstrapResponse (BootstrapClient);
//  * the mux uplink MuxConnectionPool opens: TCP (or TLS) on the mux port, or WebSocket at /mux (WSS rescue);
//    MultiplexingStream v3, channel "ctl" with UplinkAuth -> UplinkAuthSuccess/Error, UplinkHeartbeat -> Pong;
//  * a public HTTP listener (routed by Host, or to the only HTTP session) that opens a stream per request with the
//    whole request in the OPEN envelope, and answers /.well-known/xtunnel/http/health itself;
//  * a public TCP port per TCP session, one stream per connection;
//  * the SSH relay WebSocket /ssh/{tunnelId} of private and account SSH: capability reply, then SshWebSocketStream.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Nerdbank.Streams;
using Tunnel2.Protocol.Mux;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel.Stubs;

public sealed class RelayStandIn(
    int httpPort = RelayStandIn.DefaultHttpPort,
    int muxPort = RelayStandIn.DefaultMuxPort,
    int publicHttpPort = RelayStandIn.DefaultPublicHttpPort,
    X509Certificate2? uplinkCertificate = null) : IAsyncDisposable
{
    public const int DefaultHttpPort = 12007;
    public const int DefaultMuxPort = 7002;
    public const int DefaultPublicHttpPort = 12080;
    private const string HealthPath = "/.well-known/xtunnel/http/health";
    private const int MaxRequestHead = 64 * 1024;

    private readonly CancellationTokenSource _stopping = new();
    private readonly ConcurrentDictionary<Guid, RelaySession> _sessions = new();
    private readonly ConcurrentDictionary<string, (Guid TunnelId, DateTimeOffset ExpiresAt)> _tickets = new();
    private readonly List<TcpListener> _listeners = [];
    private WebApplication? _app;

    public int HttpPort { get; private set; } = httpPort;
    public int MuxPort { get; private set; } = muxPort;
    public int PublicHttpPort { get; private set; } = publicHttpPort;

    /// <summary>The uplink is TLS when a certificate was given (negotiated Transport = Tls), else plain TCP.</summary>
    public bool UplinkTls => uplinkCertificate is not null;

    public string BootstrapEndpoint => $"http://127.0.0.1:{HttpPort}/bootstrap";

    public IReadOnlyCollection<RelaySession> Sessions => _sessions.Values.ToList();

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        MuxPort = Listen(MuxPort, ServeMuxClientAsync);
        PublicHttpPort = Listen(PublicHttpPort, ServePublicHttpAsync);

        var app = StandInWebHost.Create(HttpPort);
        app.UseWebSockets();
        app.MapGet("/bootstrap", (Guid? sessionId, Guid? tunnelId) =>
            ((sessionId is { } s ? _sessions.Values.FirstOrDefault(x => x.SessionId == s) : null)
             ?? (tunnelId is { } t && _sessions.TryGetValue(t, out var byTunnel) ? byTunnel : null)) is { } session
                ? Results.Json(Bootstrap(session), JsonOptions.Default)
                : Results.NotFound());
        app.Map("/mux", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                return Results.BadRequest();
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await WssHandshakeConnection.RunAsync(socket, context.Connection.RemoteIpAddress?.ToString() ?? "", TimeSpan.FromSeconds(30),
                ServeUplinkAsync, context.RequestAborted);
            return Results.Empty;
        });
        app.Map("/ssh/{tunnelId:guid}", (HttpContext context, Guid tunnelId) => ServeSshRelayAsync(context, tunnelId));
        await app.StartAsync(cancellationToken);
        _app = app;
        HttpPort = StandInWebHost.BoundPort(app);
    }

    /// <summary>
    /// Adds a session that has passed the licence check. Account SSH sessions use the tunnel id as session id.
    /// A TCP session gets its public port (0 picks a free one); an HTTP session its public URL.
    /// </summary>
    public RelaySession AddSession(SessionProtocol protocol, Guid? tunnelId = null, string? privateSshKeyHash = null,
        bool accountSsh = false, int publicTcpPort = 0)
    {
        var tunnel = tunnelId ?? Guid.NewGuid();
        var session = new RelaySession(accountSsh ? tunnel : Guid.NewGuid(), tunnel, protocol,
            Convert.ToHexString(RandomNumberGenerator.GetBytes(16)), privateSshKeyHash, accountSsh);
        if (protocol == SessionProtocol.Http)
        {
            session.PublicUrl = $"http://{session.PublicHost}:{PublicHttpPort}";
        }
        else if (privateSshKeyHash is null && !accountSsh)
        {
            session.PublicTcpPort = Listen(publicTcpPort, client => ServePublicTcpAsync(session, client));
        }

        _sessions[tunnel] = session;
        return session;
    }

    public BootstrapResponse Bootstrap(RelaySession session) => new()
    {
        MuxTcpEndpoint = $"127.0.0.1:{MuxPort}",
        Token = session.Token,
        Ttl = 3600,
        PublicHost = session.Protocol == SessionProtocol.Http ? session.PublicHost : "127.0.0.1",
        WssUplinkEndpoint = $"ws://127.0.0.1:{HttpPort}/mux"
    };

    /// <summary>
    /// The negotiation a tunnel server answers for <paramref name="session"/> once its licence check has passed,
    /// for tests that drive a client whose handshake is done.
    /// </summary>
    public SessionNegotiationResponseV2 Negotiation(RelaySession session) => new()
    {
        TunnelMetadata = new TunnelMetadata
        {
            TunnelId = session.TunnelId,
            SessionId = session.SessionId,
            Protocol = session.Protocol,
            PublicUrl = session.PublicUrl,
            Aliases = session.PublicUrl is null ? [] : [new TunnelAlias { Type = SessionProtocol.Http, Value = new Uri(session.PublicUrl).Authority }],
            TcpPort = session.PublicTcpPort
        },
        PublicUrl = session.PublicUrl,
        BootstrapEndpoint = BootstrapEndpoint,
        TunnelHost = "127.0.0.1",
        TunnelPort = MuxPort,
        Transport = UplinkTls ? TransportType.Tls : TransportType.Tcp,
        ExpiresAtUtc = DateTimeOffset.UtcNow.AddHours(1),
        TtlSeconds = 3600,
        DiscoveryErrorCode = DiscoveryErrorCode.None,
        NegotiatedCapabilities = session.AccountSsh ? ["private-access-v2"]
            : session.PrivateSshKeyHash is not null ? ["private-ssh-v1"] : []
    };

    /// <summary>The SSH relay WebSocket of a tunnel (the access file's and the cabinet connect's relay URL).</summary>
    public Uri SshRelayUrl(Guid tunnelId) => new($"ws://127.0.0.1:{HttpPort}/ssh/{tunnelId:D}");

    /// <summary>A short-lived bearer ticket for the SSH relay of <paramref name="tunnelId"/> (cabinet connect).</summary>
    public string IssueSshTicket(Guid tunnelId, DateTimeOffset expiresAt)
    {
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _tickets[ticket] = (tunnelId, expiresAt);
        return ticket;
    }

    public bool IsOnline(Guid tunnelId) => _sessions.TryGetValue(tunnelId, out var session) && session.IsOnline;

    private int Listen(int port, Func<TcpClient, Task> serve)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        lock (_listeners) _listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (!_stopping.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(_stopping.Token);
                }
                catch (Exception) when (_stopping.IsCancellationRequested)
                {
                    return;
                }

                client.NoDelay = true;
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            await serve(client);
                        }
                        catch (Exception)
                        {
                            // One connection failed; the listener goes on.
                        }
                    }
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private async Task ServeMuxClientAsync(TcpClient client)
    {
        Stream transport = client.GetStream();
        if (uplinkCertificate is not null)
        {
            var tls = new SslStream(transport);
            await tls.AuthenticateAsServerAsync(uplinkCertificate);
            transport = tls;
        }

        await using (transport)
        {
            using var authTimeout = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
            authTimeout.CancelAfter(TimeSpan.FromSeconds(30));
            await ServeUplinkAsync(transport, "", authTimeout.Token);
        }
    }

    /// <summary>One mux uplink: UplinkAuth within <paramref name="authToken"/>, then the control loop.</summary>
    private async Task ServeUplinkAsync(Stream transport, string remote, CancellationToken authToken)
    {
        await using var mux = MultiplexingStream.Create(transport, MuxDefaults.CreateMultiplexingOptions());
        var control = (await mux.AcceptChannelAsync(MuxDefaults.ControlChannelName, authToken)).AsStream();
        if (await MuxEnvelopeIo.ReadAsync(control, authToken) is not { } first)
        {
            return;
        }

        var frame = MuxFrameBridge.ToFrame(first);
        var auth = frame.Type == TunnelFrameType.UplinkAuth
            ? JsonSerializer.Deserialize<UplinkAuthPayload>(frame.Payload, JsonOptions.Default)
            : null;
        var session = auth is null ? null : _sessions.Values.FirstOrDefault(s => s.SessionId == auth.SessionId && s.Token == auth.Token);
        var refusal = session is null ? "Unknown session or uplink token"
            : session.PrivateSshKeyHash is not null && !auth!.RequirePrivateSsh ? "This session serves private SSH only"
            : session.AccountSsh && !auth!.RequirePrivateAccessV2 ? "This session serves account SSH only"
            : null;
        var reply = refusal is not null ? Encoding.UTF8.GetBytes(refusal)
            : session!.AccountSsh ? """{"NegotiatedCapabilities":["private-access-v2"]}"""u8.ToArray()
            : session.PrivateSshKeyHash is not null ? """["private-ssh-v1"]"""u8.ToArray()
            : [];
        await MuxEnvelopeIo.WriteAsync(control, MuxFrameBridge.ToEnvelope(new TunnelFrame
        {
            Type = refusal is null ? TunnelFrameType.UplinkAuthSuccess : TunnelFrameType.UplinkAuthError,
            SessionId = frame.SessionId,
            StreamId = frame.StreamId,
            Payload = reply
        }), authToken);
        if (refusal is not null)
        {
            return;
        }

        session!.Attach(mux, control, auth!);
        try
        {
            while (await MuxEnvelopeIo.ReadAsync(control, _stopping.Token) is { } envelope)
            {
                var received = MuxFrameBridge.ToFrame(envelope);
                if (received.Type == TunnelFrameType.UplinkHeartbeat)
                {
                    await session.SendControlAsync(new TunnelFrame
                    {
                        Type = TunnelFrameType.Pong,
                        SessionId = session.SessionId,
                        StreamId = received.StreamId
                    }, _stopping.Token);
                    continue;
                }

                session.Received(received);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or InvalidDataException)
        {
            // The uplink went away.
        }
        finally
        {
            session.Detach(mux);
        }
    }

    private async Task ServePublicHttpAsync(TcpClient client)
    {
        var network = client.GetStream();
        var buffer = new byte[MaxRequestHead];
        var length = 0;
        int headEnd;
        while ((headEnd = buffer.AsSpan(0, length).IndexOf("\r\n\r\n"u8)) < 0)
        {
            if (length == buffer.Length)
            {
                await WriteStatusAsync(network, "431 Request Header Fields Too Large");
                return;
            }

            var read = await network.ReadAsync(buffer.AsMemory(length), _stopping.Token);
            if (read == 0)
            {
                return;
            }

            length += read;
        }

        headEnd += 4;
        var head = Encoding.Latin1.GetString(buffer, 0, headEnd).Split("\r\n");
        var target = head[0].Split(' ') is { Length: 3 } requestLine ? requestLine[1] : null;
        string? Header(string name) => head.Skip(1).Select(line => line.Split(':', 2))
            .FirstOrDefault(pair => pair.Length == 2 && pair[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))?[1].Trim();

        if (target is null)
        {
            await WriteStatusAsync(network, "400 Bad Request");
            return;
        }

        if (target.Split('?')[0] == HealthPath)
        {
            await WriteStatusAsync(network, "200 OK");
            return;
        }

        if (Header("Transfer-Encoding") is not null)
        {
            await WriteStatusAsync(network, "411 Length Required");
            return;
        }

        var host = Header("Host")?.Split(':')[0];
        var httpSessions = _sessions.Values.Where(s => s.Protocol == SessionProtocol.Http).ToList();
        var session = httpSessions.FirstOrDefault(s => s.PublicHost.Equals(host, StringComparison.OrdinalIgnoreCase))
                      ?? (httpSessions.Count == 1 ? httpSessions[0] : null);
        if (session is not { IsOnline: true })
        {
            await WriteStatusAsync(network, "502 Bad Gateway");
            return;
        }

        var contentLength = int.TryParse(Header("Content-Length"), out var declared) ? declared : 0;
        var request = new byte[headEnd + contentLength];
        buffer.AsSpan(0, Math.Min(length, request.Length)).CopyTo(request);
        if (length < request.Length)
        {
            await network.ReadExactlyAsync(request.AsMemory(length), _stopping.Token);
        }

        var open = JsonSerializer.SerializeToUtf8Bytes(
            new RequestPayload { HttpRequestBase64 = Convert.ToBase64String(request), ProxyType = "Http" }, JsonOptions.Default);
        await using var channel = await session.OpenStreamAsync(open, _stopping.Token);
        if (Header("Upgrade") is not null)
        {
            // An upgraded connection (WebSocket) is carried both ways until either side ends.
            await BridgeAsync(channel, network, () =>
            {
                client.Client.Shutdown(SocketShutdown.Send);
                return Task.CompletedTask;
            });
            return;
        }

        await MuxChunkIo.WriteEndAsync(channel, _stopping.Token);
        var answered = false;
        if (await ReadResponseOpenAsync(channel))
        {
            while (await MuxChunkIo.ReadAsync(channel, _stopping.Token) is { Kind: MuxChunkKind.Data } chunk)
            {
                await network.WriteAsync(chunk.Data, _stopping.Token);
                answered = true;
            }
        }

        if (!answered)
        {
            await WriteStatusAsync(network, "502 Bad Gateway");
        }
    }

    private async Task ServePublicTcpAsync(RelaySession session, TcpClient client)
    {
        if (!session.IsOnline)
        {
            return;
        }

        var network = client.GetStream();
        await using var channel = await session.OpenStreamAsync(TcpOpenPayload(), _stopping.Token);
        await BridgeAsync(channel, network, () =>
        {
            client.Client.Shutdown(SocketShutdown.Send);
            return Task.CompletedTask;
        });
    }

    private async Task<IResult> ServeSshRelayAsync(HttpContext context, Guid tunnelId)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            return Results.BadRequest();
        }

        var header = context.Request.Headers.Authorization.ToString();
        var bearer = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..].Trim() : "";
        _sessions.TryGetValue(tunnelId, out var session);
        var authorized = bearer.Length > 0
            && ((session?.PrivateSshKeyHash is { } keyHash
                 && CryptographicOperations.FixedTimeEquals(
                     Encoding.ASCII.GetBytes(Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(bearer)))),
                     Encoding.ASCII.GetBytes(keyHash)))
                || (_tickets.TryGetValue(bearer, out var ticket) && ticket.TunnelId == tunnelId && ticket.ExpiresAt > DateTimeOffset.UtcNow));

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var online = authorized && session is { IsOnline: true };
        var reply = !authorized ? """{"retryable":false}"""u8.ToArray()
            : !online ? """{"retryable":true}"""u8.ToArray()
            : """["private-ssh-v1"]"""u8.ToArray();
        await socket.SendAsync(reply, WebSocketMessageType.Text, endOfMessage: true, context.RequestAborted);
        if (online)
        {
            var ssh = new SshWebSocketStream(socket);
            await using var channel = await session!.OpenStreamAsync(TcpOpenPayload(), _stopping.Token);
            await BridgeAsync(channel, ssh, () => ssh.CompleteWritesAsync(_stopping.Token));
        }

        try
        {
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or IOException or ObjectDisposedException)
        {
            // Already gone.
        }

        return Results.Empty;
    }

    /// <summary>
    /// Carries a stream both ways: peer bytes become chunks (EOF an end marker), the client's response chunks go to
    /// the peer (its end marker half-closes the peer through <paramref name="peerEnded"/>). An abort either way ends both.
    /// </summary>
    private async Task BridgeAsync(Stream channel, Stream peer, Func<Task> peerEnded)
    {
        using var aborted = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
        var upstream = Task.Run(async () =>
        {
            var buffer = new byte[MuxDefaults.DataChunkSize];
            try
            {
                int read;
                while ((read = await peer.ReadAsync(buffer, aborted.Token)) > 0)
                {
                    await MuxChunkIo.WriteDataAsync(channel, buffer.AsMemory(0, read), aborted.Token);
                }

                await MuxChunkIo.WriteEndAsync(channel, aborted.Token);
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
            {
                aborted.Cancel();
                await MuxChunkIo.WriteAbortAsync(channel, CancellationToken.None).AsTask().WaitAsync(TimeSpan.FromSeconds(2));
            }
        });

        try
        {
            if (await ReadResponseOpenAsync(channel))
            {
                while (true)
                {
                    var (kind, data) = await MuxChunkIo.ReadAsync(channel, aborted.Token);
                    if (kind == MuxChunkKind.Data)
                    {
                        await peer.WriteAsync(data, aborted.Token);
                        continue;
                    }

                    if (kind == MuxChunkKind.End)
                    {
                        await peerEnded();
                        await upstream;
                        return;
                    }

                    break;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or SocketException
                                       or InvalidDataException)
        {
            // Abort below.
        }

        aborted.Cancel();
        await upstream.WaitAsync(TimeSpan.FromSeconds(5)).ContinueWith(_ => { });
    }

    /// <summary>The client's first envelope on a stream: true for ResponseOpenStream, false for TunnelError or an abort.</summary>
    private async Task<bool> ReadResponseOpenAsync(Stream channel)
    {
        try
        {
            return await MuxEnvelopeIo.ReadAsync(channel, _stopping.Token) is { } envelope
                   && MuxFrameBridge.ToFrame(envelope).Type == TunnelFrameType.ResponseOpenStream;
        }
        catch (InvalidDataException)
        {
            return false; // an abort marker where the envelope was expected
        }
    }

    private static byte[] TcpOpenPayload() => JsonSerializer.SerializeToUtf8Bytes(
        new TunnelStreamMetadataDto { Kind = StreamKind.Tcp, Protocol = "Tcp" }, JsonOptions.Default);

    private async Task WriteStatusAsync(Stream network, string status)
    {
        var body = status.Split(' ', 2)[1];
        await network.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {status}\r\nContent-Type: text/plain\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"), _stopping.Token);
    }

    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        lock (_listeners)
        {
            foreach (var listener in _listeners)
            {
                listener.Stop();
            }
        }

        if (_app is not null)
        {
            await _app.DisposeAsync();
        }
    }
}
