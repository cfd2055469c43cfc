using System.Collections.Concurrent;
using System.IO.Pipelines;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Nerdbank.Streams;
using Tunnel.ClientCore.Exceptions;
using Tunnel.ClientCore.Transport.Tls;
using Tunnel.ClientCore.Transport.Wss;
using Tunnel2.Protocol.Mux;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

namespace Tunnel.ClientCore.Transport.Mux;

/// <summary>
/// <see cref="IConnectionPool"/> implementation that runs every proxied HTTP
/// exchange over a single multiplexed connection instead of one tunnel
/// connection per request.
///
/// Transport layout:
///   TCP -> SslStream (or WSS rescue) -> Nerdbank MultiplexingStream
///     channel "ctl"        handshake + control + heartbeats
///     channel "s"          one per proxied HTTP request
///
/// Server certificates are validated unless the session explicitly allows
/// skipping verification. Failures are reported only through
/// <see cref="ConnectionFailed"/>.
/// </summary>
public sealed class MuxConnectionPool : IConnectionPool, IAsyncDisposable
{
    private readonly ILogger _logger;
    private readonly TimeSpan _heartbeatInterval;

    /// <summary>
    /// Creates the pool; <paramref name="heartbeatInterval"/> defaults to 10 seconds and also
    /// sets the silence threshold (twice the interval).
    /// </summary>
    public MuxConnectionPool(ILoggerFactory loggerFactory, TimeSpan? heartbeatInterval = null)
    {
        _logger = loggerFactory.CreateLogger<MuxConnectionPool>();
        _heartbeatInterval = heartbeatInterval ?? TimeSpan.FromSeconds(10);
    }

    // Transport state
    private TcpClient? _tcpClient;
    private ClientWebSocket? _webSocket; // non-null when rescue WSS:443 is the transport
    private Stream? _transportStream;
    private MultiplexingStream? _multiplexingStream;
    private Stream? _controlStream;
    private readonly SemaphoreSlim _controlWriteLock = new(1, 1);

    // streamId -> per-stream channel state
    private readonly ConcurrentDictionary<Guid, StreamChannelState> _streams = new();

    private readonly List<Task> _loops = new();
    private CancellationTokenSource? _loopsCts;

    private Guid _sessionId;
    private volatile bool _connected;

    // Uplink-level liveness tracking.
    private long _lastReceivedTicks = DateTimeOffset.UtcNow.UtcTicks; // Interlocked
    private int _failed; // Fail-once guard (Interlocked)
    private int _disposed; // DisposeAsync-once guard (Interlocked)

    /// <summary>
    /// WSS:443 rescue target for this session, or <c>null</c> to attach raw TLS only.
    /// </summary>
    public Uri? WssRescueUrl { get; set; }

    /// <summary>
    /// Skips TLS verification for the <see cref="WssRescueUrl"/> attempt.
    /// </summary>
    public bool WssInsecureSkipTlsVerify { get; set; }

    /// <summary>Session-derived TLS verification posture for the raw uplink.</summary>
    public bool InsecureSkipTlsVerify { get; set; }

    internal RemoteCertificateValidationCallback? UplinkCertificateValidation { get; set; }

    /// <summary>Always 1: mux mode runs exactly one uplink connection.</summary>
    public int PoolSize => 1;

    /// <summary>1 when the single mux connection is alive, otherwise 0.</summary>
    public int AliveConnectionCount => _connected ? 1 : 0;

    /// <summary>Number of proxied HTTP exchanges currently multiplexed over this connection.</summary>
    internal int ActiveStreamCount => _streams.Count;

    public event Action<TunnelFrame>? FrameReceived;
    public event Action<int, Exception>? ConnectionFailed;

    /// <summary>
    /// Asynchronous per-stream delivery for frames read from stream channels.
    /// When set, <see cref="HandleStreamChannelAsync"/> awaits the handoff, so
    /// backpressure flows end to end. Unset (null) falls back to the inline
    /// <see cref="FrameReceived"/> event.
    /// </summary>
    internal Func<TunnelFrame, CancellationToken, ValueTask>? StreamFrameDeliveryAsync { get; set; }

    internal TimeSpan UplinkConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);

    private ValueTask DeliverStreamFrameAsync(TunnelFrame frame, CancellationToken ct)
    {
        var handoff = StreamFrameDeliveryAsync;
        if (handoff is not null)
        {
            return handoff(frame, ct);
        }

        FrameReceived?.Invoke(frame);
        return ValueTask.CompletedTask;
    }

    private static int EffectiveLength(TunnelFrame frame)
        => frame.PayloadLength > 0 && frame.PayloadLength <= frame.Payload.Length
            ? frame.PayloadLength
            : frame.Payload.Length;

    // -----------------------------------------------------------------
    // Connect
    // -----------------------------------------------------------------

    /// <summary>
    /// Connects to ProxyEntry and performs the mux uplink handshake.
    /// </summary>
    /// <param name="host">ProxyEntry address.</param>
    /// <param name="port">ProxyEntry port.</param>
    /// <param name="useTls">Use TLS; plain TCP when false.</param>
    /// <param name="sessionId">Session id.</param>
    /// <param name="token">Session token.</param>
    /// <param name="publicHost">Public host advertised for this tunnel.</param>
    /// <param name="tunnelId">Tunnel id.</param>
    /// <param name="protocol">Tunnel protocol.</param>
    /// <param name="hardwareThumbprint">Device identity.</param>
    /// <param name="publicTcpPort">Internet-facing listener port for this session.</param>
    /// <param name="ipAllowCidrs">Optional per-tunnel listener allow-list.</param>
    /// <param name="cancellationToken">Connect/handshake cancellation.</param>
    public async Task<bool> ConnectAllAsync(
        string host,
        int port,
        bool useTls,
        Guid sessionId,
        string token,
        string? publicHost,
        Guid tunnelId,
        SessionProtocol protocol,
        string? hardwareThumbprint,
        int? publicTcpPort = null,
        IReadOnlyList<string>? ipAllowCidrs = null,
        CancellationToken cancellationToken = default)
    {
        Stream stream;
        try
        {
            _logger.LogInformation(
                "[MUX-POOL] Connecting to ProxyEntry mux uplink {Host}:{Port} (TLS={UseTls})",
                host, port, useTls);

            _tcpClient = new TcpClient();
            // Bound the uplink connect: TCP connect AND TLS handshake.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectTimeout.CancelAfter(UplinkConnectTimeout);
            try
            {
                await _tcpClient.ConnectAsync(host, port, connectTimeout.Token);
                ApplyTcpKeepalive(_tcpClient.Client);
                _tcpClient.NoDelay = true;
                stream = _tcpClient.GetStream();

                if (useTls)
                {
                    var sslStream = new SslStream(
                        stream,
                        leaveInnerStreamOpen: false,
                        userCertificateValidationCallback: UplinkCertificateValidation
                            ?? ServerCertificateValidation.ForTlsListener(InsecureSkipTlsVerify));
                    await sslStream.AuthenticateAsClientAsync(
                        new SslClientAuthenticationOptions
                        {
                            TargetHost = host,
                            EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                            CertificateRevocationCheckMode = X509RevocationMode.Online
                        },
                        connectTimeout.Token);
                    stream = sslStream;
                }
            }
            catch (OperationCanceledException) when (connectTimeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"Uplink connect to {host}:{port} timed out after {UplinkConnectTimeout.TotalSeconds:F0}s (TCP connect or TLS handshake stalled).");
            }
        }
        // Direct attach failed at the network layer: carry the uplink over WSS:443.
        catch (Exception ex) when (WssRescueUrl is not null
                                   && WssRescueClassifier.IsNetworkLevel(ex)
                                   && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex,
                "[MUX-POOL] Direct uplink {Host}:{Port} failed — WSS:443 rescue → {Url}",
                host, port, WssRescueUrl);
            ConsoleHelper.WriteLine($"[MUX-POOL] Direct uplink failed ({ex.Message}) — trying WSS:443 rescue");
            _tcpClient?.Dispose();
            _tcpClient = null;
            try
            {
                (stream, var webSocket) = await WebSocketTransportConnector.ConnectAsync(
                    WssRescueUrl, WssInsecureSkipTlsVerify, cancellationToken);
                _webSocket = webSocket;
            }
            catch (Exception wssEx)
            {
                _logger.LogError(wssEx, "[MUX-POOL] WSS:443 rescue connect failed");
                ConsoleHelper.WriteLine($"[MUX-POOL] WSS:443 rescue FAILED: {wssEx.Message}");
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[MUX-POOL] Connect failed");
            ConsoleHelper.WriteLine($"[MUX-POOL] CONNECT FAILED: {ex.Message}");
            _tcpClient?.Dispose();
            _tcpClient = null;
            return false;
        }

        try
        {
            return await ConnectOverStreamAsync(stream, sessionId, token, publicHost ?? host,
                tunnelId, protocol, hardwareThumbprint, publicTcpPort, ipAllowCidrs, cancellationToken);
        }
        catch (Exception ex) when (ex is not ConfigurationException)
        {
            _logger.LogError(ex, "[MUX-POOL] Mux uplink setup failed");
            ConsoleHelper.WriteLine($"[MUX-POOL] MUX SETUP FAILED: {ex.Message}");
            _tcpClient?.Dispose();
            _tcpClient = null;
            _webSocket?.Dispose();
            _webSocket = null;
            return false;
        }
    }

    /// <summary>
    /// Runs the mux uplink handshake over an already-established transport
    /// stream: opens the control channel, sends the UplinkAuth frame and
    /// validates the server's answer. A refused auth or an unexpected answer
    /// throws.
    /// </summary>
    internal async Task<bool> ConnectOverStreamAsync(
        Stream duplexStream,
        Guid sessionId,
        string token,
        string publicHost,
        Guid tunnelId,
        SessionProtocol protocol,
        string? hardwareThumbprint,
        int? publicTcpPort = null,
        IReadOnlyList<string>? ipAllowCidrs = null,
        CancellationToken cancellationToken = default)
    {
            _transportStream = duplexStream;
            _sessionId = sessionId;

            _multiplexingStream = MultiplexingStream.Create(
                duplexStream,
                MuxDefaults.CreateMultiplexingOptions());

            var controlChannel = await _multiplexingStream.OfferChannelAsync(MuxDefaults.ControlChannelName, cancellationToken);
            _controlStream = controlChannel.AsStream();

            // Handshake over the ctl channel with an UplinkAuth frame carrying
            // the JSON auth payload.
            var authPayload = new UplinkAuthPayload
            {
                Token = token,
                ServerToken = ServerAttachToken,
                RequirePrivateSsh = RequirePrivateSsh,
                RequirePrivateAccessV2 = RequirePrivateAccessV2,
                SessionId = sessionId,
                PublicHost = publicHost,
                TunnelId = tunnelId,
                Protocol = protocol,
                HardwareThumbprint = hardwareThumbprint,
                PublicTcpPort = RequirePrivateSsh || RequirePrivateAccessV2 ? null : publicTcpPort,
                ClientVersion = "2.1.0",
                IpAllowCidrs = ipAllowCidrs is { Count: > 0 } ? ipAllowCidrs : null,
            };
            var authFrame = new TunnelFrame
            {
                Type = TunnelFrameType.UplinkAuth,
                SessionId = sessionId,
                StreamId = Guid.NewGuid(),
                Payload = JsonSerializer.SerializeToUtf8Bytes(authPayload, JsonOptions.Default)
            };
            await MuxEnvelopeIo.WriteAsync(_controlStream, MuxFrameBridge.ToEnvelope(authFrame), cancellationToken);

            var response = await MuxEnvelopeIo.ReadAsync(_controlStream, cancellationToken)
                ?? throw new IOException("Mux control channel closed during auth");

            var responseFrame = MuxFrameBridge.ToFrame(response);
            if (responseFrame.Type == TunnelFrameType.UplinkAuthError)
            {
                var error = RequirePrivateSsh || RequirePrivateAccessV2
                    ? "Private access refused"
                    : responseFrame.Payload.Length > 0
                        ? System.Text.Encoding.UTF8.GetString(responseFrame.Payload)
                        : "Unknown error";
                _logger.LogError("[MUX-POOL] Uplink auth FAILED: {Error}", error);
                if (RequirePrivateSsh || RequirePrivateAccessV2)
                {
                    if (!PrivateSshAuthentication.IsRetryableRefusal(responseFrame.Payload))
                    {
                        throw new Tunnel.ClientCore.Exceptions.ConfigurationException(
                            "Private SSH was refused by the relay; public fallback is disabled.");
                    }
                }
                throw new InvalidOperationException($"Mux uplink authentication failed: {error}");
            }

            if (responseFrame.Type != TunnelFrameType.UplinkAuthSuccess)
            {
                throw new InvalidOperationException(
                    $"Expected UplinkAuthSuccess or UplinkAuthError, got {responseFrame.Type}");
            }

            if (RequirePrivateSsh
                && !PrivateSshAuthentication.IsAcknowledged(responseFrame.Payload))
            {
                throw new Tunnel.ClientCore.Exceptions.ConfigurationException(
                    "Relay does not support private SSH; public fallback is disabled.");
            }

            if (RequirePrivateAccessV2)
            {
                using var responseDocument = System.Text.Json.JsonDocument.Parse(
                    responseFrame.Payload);
                if (!responseDocument.RootElement.TryGetProperty(
                        "NegotiatedCapabilities", out var capabilities) ||
                    capabilities.ValueKind != System.Text.Json.JsonValueKind.Array ||
                    !capabilities.EnumerateArray().Any(
                        capability => capability.GetString() == "private-access-v2"))
                {
                    throw new Tunnel.ClientCore.Exceptions.ConfigurationException(
                        "Relay does not support account SSH; public fallback is disabled.");
                }
            }

            _connected = true;
            Touch();
            SignInAcceptedObservedAtMilliseconds = Environment.TickCount64;
            _logger.LogInformation(
                "[MUX-POOL] Mux uplink CONNECTED (Session={SessionId})", sessionId);
            ConsoleHelper.WriteLine($"[MUX-POOL] CONNECTED (mux transport, Session={sessionId})");
            return true;
    }

    /// <summary>
    /// Server token sent as <c>ServerToken</c> in the UplinkAuth payload.
    /// </summary>
    public string? ServerAttachToken { get; set; }

    /// <summary>Request the private SSH listener in the auth payload.</summary>
    public bool RequirePrivateSsh { get; set; }

    /// <summary>Negotiate the account-keyed account SSH listener.</summary>
    public bool RequirePrivateAccessV2 { get; set; }

    // -----------------------------------------------------------------
    // Loops
    // -----------------------------------------------------------------

    /// <summary>
    /// Starts the control-channel read loop, the stream-channel accept loop,
    /// the heartbeat sender, and the silence monitor.
    /// </summary>
    /// <param name="cancellationToken">Linked into the internal loop cancellation source.</param>
    public Task StartAllLoopsAsync(CancellationToken cancellationToken)
    {
        if (!_connected || _multiplexingStream is null || _controlStream is null)
        {
            throw new InvalidOperationException("MuxConnectionPool is not connected");
        }

        _loopsCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var ct = _loopsCts.Token;

        _loops.Add(Task.Run(() => ControlReadLoopAsync(ct), CancellationToken.None));
        _loops.Add(Task.Run(() => ChannelAcceptLoopAsync(ct), CancellationToken.None));
        _loops.Add(Task.Run(() => HeartbeatLoopAsync(ct), CancellationToken.None));
        _loops.Add(Task.Run(() => SilenceMonitorAsync(ct), CancellationToken.None));

        return Task.CompletedTask;
    }

    // -----------------------------------------------------------------
    // Send
    // -----------------------------------------------------------------

    /// <summary>
    /// Sends a protocol frame. Response frames are routed to the per-stream
    /// channel registered for <paramref name="streamId"/>:
    ///   - <see cref="TunnelFrameType.ResponseOpenStream"/> -> envelope on the stream channel
    ///   - <see cref="TunnelFrameType.DataResponseStream"/> -> data chunk
    ///   - <see cref="TunnelFrameType.DataResponseEnd"/> -> end marker + complete the channel output
    ///   - <see cref="TunnelFrameType.TunnelError"/> (or an <see cref="TunnelFrameType.Error"/> for a
    ///     live stream) -> error envelope, or abort once the response is open
    ///   - <see cref="TunnelFrameType.CancelStream"/> -> abort the channel
    ///
    /// Every other frame type is written to the control stream under
    /// <see cref="_controlWriteLock"/>.
    /// </summary>
    /// <param name="streamId">Mux stream id.</param>
    /// <param name="frame">Frame to send.</param>
    /// <param name="cancellationToken">Send cancellation.</param>
    public async Task SendFrameAsync(Guid streamId, TunnelFrame frame, CancellationToken cancellationToken)
    {
        switch (frame.Type)
        {
            case TunnelFrameType.ResponseOpenStream when _streams.TryGetValue(streamId, out var openState):
                await openState.WriteLock.WaitAsync(cancellationToken);
                try
                {
                    await MuxEnvelopeIo.WriteAsync(openState.Stream, MuxFrameBridge.ToEnvelope(frame), cancellationToken);
                    openState.ResponseOpened = true;
                }
                finally
                {
                    openState.WriteLock.Release();
                }
                break;
            case TunnelFrameType.DataResponseStream when _streams.TryGetValue(streamId, out var dataState):
            {
                var length = EffectiveLength(frame);
                if (length <= 0)
                {
                    break;
                }

                await dataState.WriteLock.WaitAsync(cancellationToken);
                try
                {
                    await MuxChunkIo.WriteDataAsync(dataState.Stream, frame.Payload.AsMemory(0, length), cancellationToken);
                }
                finally
                {
                    dataState.WriteLock.Release();
                }
                break;
            }
            case TunnelFrameType.DataResponseStream:
                _logger.LogDebug("[MUX-POOL] DataResponseStream for unknown stream {StreamId} — ignoring", streamId);
                break;
            case TunnelFrameType.DataResponseEnd when _streams.TryGetValue(streamId, out var closeState):
                await closeState.WriteLock.WaitAsync(cancellationToken);
                try
                {
                    await MuxChunkIo.WriteEndAsync(closeState.Stream, cancellationToken);
                    await closeState.Channel.Output.CompleteAsync();
                }
                finally
                {
                    closeState.WriteLock.Release();
                }
                break;
            case TunnelFrameType.ResponseOpenStream or TunnelFrameType.DataResponseEnd:
                _logger.LogDebug("[MUX-POOL] {Type} for unknown stream {StreamId} — ignoring", frame.Type, streamId);
                break;
            case TunnelFrameType.TunnelError or TunnelFrameType.Error when _streams.TryGetValue(streamId, out var errorState):
                if (!errorState.ResponseOpened)
                {
                    await errorState.WriteLock.WaitAsync(cancellationToken);
                    try
                    {
                        await MuxEnvelopeIo.WriteAsync(errorState.Stream, MuxFrameBridge.ToEnvelope(frame), cancellationToken);
                        await errorState.Channel.Output.CompleteAsync();
                    }
                    finally
                    {
                        errorState.WriteLock.Release();
                    }
                    break;
                }

                if (!_streams.TryRemove(streamId, out var errorOut))
                {
                    break;
                }

                await AbortChannelAsync(errorOut, cancellationToken);
                break;
            case TunnelFrameType.CancelStream when _streams.TryRemove(streamId, out var cancelled):
                await AbortChannelAsync(cancelled, cancellationToken);
                break;
            case TunnelFrameType.CancelStream:
                break;
            default:
            {
                await _controlWriteLock.WaitAsync(cancellationToken);
                try
                {
                    await MuxEnvelopeIo.WriteAsync(_controlStream!, MuxFrameBridge.ToEnvelope(frame), cancellationToken);
                }
                finally
                {
                    _controlWriteLock.Release();
                }
                break;
            }
        }
    }

    // -----------------------------------------------------------------
    // Read loops
    // -----------------------------------------------------------------

    /// <summary>Reads all envelopes from the control stream and invokes <see cref="FrameReceived"/>.</summary>
    private async Task ControlReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var envelope = await MuxEnvelopeIo.ReadAsync(_controlStream!, ct);
                if (envelope is null)
                {
                    throw new IOException("Mux control channel closed by ProxyEntry");
                }

                Touch();
                FrameReceived?.Invoke(MuxFrameBridge.ToFrame(envelope));
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal shutdown
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    /// <summary>
    /// Accepts inbound per-stream channels from ProxyEntry and starts a
    /// detached reader task for each one, so slow reads never block channel
    /// acceptance.
    /// </summary>
    private async Task ChannelAcceptLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var channel = await _multiplexingStream!.AcceptChannelAsync(
                    MuxDefaults.StreamChannelName, ct);
                _ = Task.Run(() => HandleStreamChannelAsync(channel, ct), CancellationToken.None);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal shutdown
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    /// <summary>
    /// Reads the OPEN envelope, registers the per-stream state under the
    /// stream id from the first frame, delivers it, then reads data chunks
    /// until the end marker (or an abort, which becomes a CancelStream).
    /// </summary>
    private async Task HandleStreamChannelAsync(MultiplexingStream.Channel channel, CancellationToken ct)
    {
        var channelStream = channel.AsStream();
        var streamId = Guid.Empty;

        try
        {
            var openEnvelope = await MuxEnvelopeIo.ReadAsync(channelStream, ct);
            if (openEnvelope is null)
            {
                channel.Dispose();
                return;
            }

            var openFrame = MuxFrameBridge.ToFrame(openEnvelope);
            streamId = openFrame.StreamId;

            var state = new StreamChannelState(channel, channelStream);
            _streams[streamId] = state;
            channel.Completion.ContinueWith(
                completion => _streams.TryRemove(streamId, out _),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            Touch();
            await DeliverStreamFrameAsync(openFrame, ct);

            while (true)
            {
                var (kind, payload) = await MuxChunkIo.ReadAsync(channelStream, ct);

                if (kind == MuxChunkKind.End)
                {
                    break;
                }

                if (kind == MuxChunkKind.Abort)
                {
                    await RaiseCancelStreamAsync(streamId, ct);
                    return;
                }

                Touch();
                await DeliverStreamFrameAsync(new TunnelFrame
                {
                    Type = TunnelFrameType.DataRequestStream,
                    SessionId = openFrame.SessionId,
                    StreamId = streamId,
                    Payload = payload,
                    PayloadLength = payload.Length
                }, ct);
            }

            await DeliverStreamFrameAsync(new TunnelFrame
            {
                Type = TunnelFrameType.DataRequestEnd,
                SessionId = openFrame.SessionId,
                StreamId = streamId,
                Payload = Array.Empty<byte>()
            }, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            channel.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "[MUX-POOL] Stream channel {StreamId} failed", streamId);
            if (streamId != Guid.Empty)
            {
                await RaiseCancelStreamAsync(streamId, CancellationToken.None);
            }
            channel.Dispose();
        }
    }

    /// <summary>Delivers a synthesized CancelStream frame and drops the stream registration.</summary>
    private async ValueTask RaiseCancelStreamAsync(Guid streamId, CancellationToken ct)
    {
        await DeliverStreamFrameAsync(new TunnelFrame
        {
            Type = TunnelFrameType.CancelStream,
            SessionId = _sessionId,
            StreamId = streamId,
            Payload = Array.Empty<byte>()
        }, ct);

        _streams.TryRemove(streamId, out _);
    }

    private static async Task AbortChannelAsync(StreamChannelState state, CancellationToken cancellationToken)
    {
        var lockTaken = false;
        try
        {
            lockTaken = await state.WriteLock.WaitAsync(TimeSpan.FromSeconds(2), cancellationToken);
            if (lockTaken)
            {
                await MuxChunkIo.WriteAbortAsync(state.Stream, cancellationToken).AsTask().WaitAsync(TimeSpan.FromSeconds(2), cancellationToken);
            }
        }
        catch
        {
            // The channel may already be gone; local state cleanup below is
            // still required. Never wait indefinitely on a wedged writer.
        }
        finally
        {
            if (lockTaken)
            {
                state.WriteLock.Release();
            }
        }

        state.Channel.Dispose();
    }

    // -----------------------------------------------------------------
    // Heartbeat
    // -----------------------------------------------------------------

    /// <summary>Sends <see cref="TunnelFrameType.UplinkHeartbeat"/> frames every heartbeat interval.</summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(_heartbeatInterval, ct);
                await SendFrameAsync(Guid.Empty, new TunnelFrame
                {
                    Type = TunnelFrameType.UplinkHeartbeat,
                    SessionId = _sessionId,
                    StreamId = Guid.NewGuid(),
                    Payload = Array.Empty<byte>()
                }, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal shutdown
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
    }

    // -----------------------------------------------------------------
    // Wire activity
    // -----------------------------------------------------------------

    /// <summary>
    /// Fails the pool once nothing has been received on the uplink for longer
    /// than twice the heartbeat interval. Every received frame refreshes the
    /// activity stamp; outbound heartbeats do not.
    /// </summary>
    private async Task SilenceMonitorAsync(CancellationToken ct)
    {
        var timeout = _heartbeatInterval * 2;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct);

                var last = new DateTimeOffset(Interlocked.Read(ref _lastReceivedTicks), TimeSpan.Zero);
                if (DateTimeOffset.UtcNow - last > timeout)
                {
                    Fail(new TimeoutException(
                        $"Mux uplink silent for {(DateTimeOffset.UtcNow - last).TotalSeconds:F0}s "
                        + $"(threshold {timeout.TotalSeconds:F0}s)"));
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal shutdown
        }
    }

    /// <summary>Records that data was just received on the uplink.</summary>
    private void Touch()
    {
        Interlocked.Exchange(ref _lastReceivedTicks, DateTimeOffset.UtcNow.UtcTicks);
    }

    /// <summary>
    /// Time of the last data received on the uplink, in UTC.
    /// </summary>
    public DateTimeOffset LastReceivedUtc => new(Interlocked.Read(ref _lastReceivedTicks), TimeSpan.Zero);

    /// <summary>
    /// Time elapsed since the last data received on the uplink.
    /// </summary>
    public TimeSpan SilenceDuration => DateTimeOffset.UtcNow - LastReceivedUtc;

    /// <summary>
    /// Silence after which the uplink is treated as dead.
    /// </summary>
    public TimeSpan SilenceThreshold => _heartbeatInterval * 2;

    /// <summary>Monotonic time (ms) at which the uplink sign-in was accepted; 0 before.</summary>
    internal long SignInAcceptedObservedAtMilliseconds { get; private set; }

    /// <summary>Wake watcher installed by the client after a system wake.</summary>
    internal WakeSilenceMonitor? SilenceMonitor { get; set; }

    private long _switchObservedAtMilliseconds;

    /// <summary>
    /// Starts a new silence observation at a wake switch: drops the previous watcher and
    /// captures the monotonic clock. False when there is no live uplink to observe.
    /// </summary>
    internal bool ResetSilenceObservation()
    {
        if (!_connected || Volatile.Read(ref _disposed) != 0)
        {
            return false;
        }

        SilenceMonitor = null;
        Interlocked.Exchange(ref _switchObservedAtMilliseconds, Environment.TickCount64);
        return true;
    }

    /// <summary>Monotonic time (ms) of the last wake switch captured by <see cref="ResetSilenceObservation"/>.</summary>
    internal long GetSwitchSnapshot() => Interlocked.Read(ref _switchObservedAtMilliseconds);

    // -----------------------------------------------------------------
    // Failure / cleanup
    // -----------------------------------------------------------------

    /// <summary>
    /// Marks the pool disconnected and raises <see cref="ConnectionFailed"/>
    /// exactly once.
    /// </summary>
    private void Fail(Exception ex)
    {
        if (Interlocked.Exchange(ref _failed, 1) != 0)
        {
            return;
        }

        _connected = false;
        _logger.LogError(ex, "[MUX-POOL] Mux uplink FAILED");
        ConnectionFailed?.Invoke(0, ex);
    }

    private static void ApplyTcpKeepalive(System.Net.Sockets.Socket socket)
    {
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30); // first probe after 30s idle
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5); // 5s between probes
        socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3); // 3 probes
    }

    public async ValueTask DisposeAsync()
    {
        // At-most-once guard: several owners may dispose this pool.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        _connected = false;
        _loopsCts?.Cancel();

        foreach (var state in _streams.Values)
        {
            try { state.Channel.Dispose(); } catch { }
        }
        _streams.Clear();

        if (_multiplexingStream is not null)
        {
            try
            {
                await _multiplexingStream.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch { }
        }

        try
        {
            await Task.WhenAll(_loops).WaitAsync(TimeSpan.FromSeconds(3));
        }
        catch { }

        _transportStream?.Dispose();
        _tcpClient?.Dispose();
        _webSocket?.Dispose();
        _loopsCts?.Dispose();
        _controlWriteLock.Dispose();
    }

    /// <summary>Per data stream-channel: channel handle + response writer state.</summary>
    private sealed class StreamChannelState(
        MultiplexingStream.Channel channel,
        Stream stream)
    {
        public MultiplexingStream.Channel Channel { get; } = channel;
        public Stream Stream { get; } = stream;
        public bool ResponseOpened { get; set; }
        public SemaphoreSlim WriteLock { get; } = new(1, 1);
    }
}
