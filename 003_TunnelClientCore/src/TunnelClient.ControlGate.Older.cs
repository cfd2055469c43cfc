using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipelines;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Nerdbank.Streams;
using Tunnel.ClientCore.CircuitBreaker;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Lifecycle;
using Tunnel.ClientCore.Monitoring;
using Tunnel.ClientCore.Reconnect;
using Tunnel.ClientCore.StateMachine;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Telemetry;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel.ClientCore.WebSocket;
using Tunnel2.ProxyEntry.Client;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.ProxyEntry.Infrastructure.Contracts.Ports;
using Tunnel2.ProxyEntry.Infrastructure.Contracts.Records;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Exceptions;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Records;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Validation;
using Tunnel2.TunnelServer.PublicContracts.Contracts.Ports;
using Tunnel2.TunnelServer.PublicContracts.Contracts.Records;
using Tunnel2.TunnelServer.PublicContracts.Contracts.Tunnel;
using Tunnel2.TunnelServer.PublicContracts.Contracts.Zero;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

namespace Tunnel.ClientCore;

/// <summary>
/// Обновленный TunnelClient для работы с обновленным ProxyEntry
/// Поддерживает разделение control plane и data plane через отдельные каналы
/// </summary>
public sealed partial class TunnelClient : IDisposable
{
    /// <summary>
    /// The tunnel identity learned from the ProxyEntry - null before the first
    /// HandshakeSuccess. Combined with <see cref="LicenseId"/> it is the unique
    /// fingerprint of this connection.
    /// </summary>
    public Guid? TunnelId => _tunnelId;

    /// <summary>
    /// The licence the ProxyEntry bound this connection to - null before the first
    /// HandshakeSuccess.
    /// </summary>
    public Guid? LicenseId => _licenseId;

    /// <summary>
    /// The tunnel identity this client should report, right now. Before the first
    /// handshake there is nothing yet: a remembered slot contributes the id the tunnel
    /// had on last use - the stable identity the dashboard showed before and will show
    /// after. The server honours a requested identity only when it is free and untaken,
    /// so sending a remembered id is safe: a restart of the device gets the same
    /// dashboard card back, and a second device presenting the same licence fails the
    /// handshake rather than stealing that card.
    /// </summary>
    internal Guid? EffectiveTunnelId => ResolveEffectiveTunnelId(
        _tunnelId,
        _tunnelClientOptions.RequestedTunnelId ?? _autoTunnelSlot?.StoredTunnelId);

    /// <summary>
    /// Open automatic mode's tunnel slot for this launch, before the control
    /// connection opens. It is what makes a restart recognisable: the named fields
    /// the server used to be trusted with say nothing about which device this is.
    /// Owning the lease is taken over promptly. Novel tunnel identities are
    /// refused if the ProxyEntry is unreachable - resolving one at that moment
    /// could mint a *second* tunnel identity for the same device, and adopting it
    /// would mean orphaning the first.
    /// </summary>
    /// <returns>
    /// The stable install identity to send in the handshake. Null means "no opinion" and
    /// the server picks its own (manual mode, or a key never used with automatic mode).
    /// </returns>
    internal Guid? PrepareAutoTunnelSlot(string? licenseSecret, bool forceReplace, CancellationToken cancellationToken = default)
    {
        _autoTunnelSlot = null;

        if (forceReplace
            || _tunnelClientOptions.AutoTunnelIdentity is not { } identity
            || string.IsNullOrWhiteSpace(licenseSecret))
        {
            return null;
        }

        _autoTunnelSlot = identity.Resolve(
            licenseSecret,
            _tunnelClientOptions.Protocol,
            cancellationToken,
            AnnounceSlotWait);

        return _autoTunnelSlot.ClientInstanceId;
    }

    /// <summary>
    /// The launch is parked while the previous tunnel identity's backend port is still
    /// being vacated. The operator - and the operator interface, which shows the same
    /// event bus events - has to be told, or the client looks hung.
    /// </summary>
    private void AnnounceSlotWait(string message)
    {
        ConsoleHelper.WriteLine(message, ConsoleColor.Yellow);
        _eventBus?.Publish(new LogMessageReceived { Level = "WARNING", Message = "[SLOT] " + message });
    }

    /// <summary>
    /// Keep the licence key this launch was started with, so that closing the window is
    /// not the thing that forgets it. The launch that gets here is the one that just
    /// succeeded, which makes this the moment a key becomes known to be good.
    ///
    /// Remembering it also remembers the tunnel identity and the backend this tunnel was
    /// reaching for, against that key - so a closed device comes back knowing which
    /// dashboard card is its, and can finish a half-completed shift of that port on its
    /// own, once that number has nothing live behind it.
    /// </summary>
    internal void RememberLicenseKey()
    {
        var store = _tunnelClientOptions.LicenseKeyStore;
        if (store is null
            || string.IsNullOrWhiteSpace(_bindingLicenseSecret)
            || string.Equals(_rememberedLicenseSecret, _bindingLicenseSecret, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            store.Remember(_bindingLicenseSecret);
            _rememberedLicenseSecret = _bindingLicenseSecret;
            _autoTunnelSlot?.RememberTarget(_tunnelClientOptions.BackendHost, _tunnelClientOptions.BackendPort);
        }
        catch (Exception)
        {
            // Not remembering is safe - the key still works, it just cannot be started from a
            // shortcut later - so this must not take the connection down with it.
            ConsoleHelper.WriteLine(
                "[CLIENT] The licence key could not be kept for remote start on this computer.",
                ConsoleColor.Yellow);
        }
    }

    /// <summary>
    /// Seat the key the automatic-tunnel slot is bound to, for a test that establishes an
    /// identity without going through <see cref="RunAsync"/> - which is where this is
    /// normally seated, from <see cref="TunnelClientOptions.LicenseSecret"/>.
    /// </summary>
    internal void SetBindingLicenseSecretForTesting(string licenseSecret) => _bindingLicenseSecret = licenseSecret;

    /// <summary>
    /// The identity the server gave this tunnel, learned from the handshake - which matters
    /// only when the server did NOT take the identity presented. The server takes the
    /// presented identity when it is free, and it is - which is the whole of stability across
    /// ordinary restarts.
    ///
    /// The learned value is allowed to be the same as the presented one. Later restarts send
    /// the *remembered* identity as their request, and a server that dropped the presented
    /// identity would not move this tunnel off the stable id without this - which would have
    /// re-created the "new tunnel on restart" behaviour one restart late.
    ///
    /// Tunnels configured with a fixed <c>TunnelId</c> already carry their identity, so
    /// nothing is remembered for them.
    /// </summary>
    internal void RememberAutoTunnel(Guid tunnelId)
    {
        if (_autoTunnelSlot is not null && _tunnelClientOptions.RequestedTunnelId is null)
        {
            _autoTunnelSlot.Remember(tunnelId);
        }
    }

    /// <summary>
    /// The learned identity, falling back to the requested one while the learned one - which
    /// is what <c>_tunnelId</c> holds once the handshake lands - is not there.
    /// </summary>
    internal static Guid? ResolveEffectiveTunnelId(Guid? learned, Guid? requested) => learned ?? requested;

    internal const int MinBackendWorkers = 8;
    internal const int MaxBackendWorkers = 50;

    /// <summary>
    /// Two workers per core, never fewer than eight and never more than fifty.
    /// </summary>
    internal static int ResolveBackendWorkerCount(int processorCount) =>
        Math.Clamp(processorCount * 2, MinBackendWorkers, MaxBackendWorkers);

    internal int ActiveWebSocketStreamCount => _webSocketStreams.Count;

    internal void RegisterWebSocketStreamForTest(WebSocketStreamContext context) => _webSocketStreams[context.StreamId] = context;

    /// <summary>
    /// Install an empty registry against which the frame loop can be run - see
    /// <see cref="HandleFrameAsync"/> and the in-place replacement at the
    /// top of <see cref="ProcessFramesLoopAsync"/>.
    /// </summary>
    internal void SetActiveStreamsForTest(ConcurrentDictionary<Guid, StreamState> streams) => _activeStreams = streams;

    internal int LimitActiveStreamCount => _limitEnforcer.GetStatistics().ActiveStreams;

    internal void RecordStreamOpenForTest(Guid streamId) => _limitEnforcer.CanCreateStream(streamId);

    internal void FillFrameQueueForTest()
    {
        var filler = new TunnelFrame
        {
            Type      = TunnelFrameType.HttpRequestBody,
            SessionId = Guid.NewGuid(),
            StreamId  = Guid.NewGuid(),
            Payload   = []
        };

        // A bounded queue - and an unread one: nothing is draining it, because
        // nothing here is connected. When TryWrite refuses, it is full.
        while (_frameQueue.Writer.TryWrite(filler))
        {
        }
    }

    private readonly TunnelClientOptions _tunnelClientOptions;
    private CancellationTokenSource? _cancellationTokenSource;
    private Task _httpAnalyzerTask = Task.CompletedTask;
    private readonly TunnelCorrelationContext _correlation = new();
    // Command ids are the ProxyEntry's outbox row ids - the ProxyEntry relays a row until
    // it sees this frame's ack - and nothing in the frame contract is declared idempotent,
    // so the same command can land here more than once: re-issued on a retry, replayed
    // after a reconnect, or delivered once per path it still reaches over. Re-running a
    // start or a stop - which opens and closes listeners - is never what was asked, so
    // each command id is dispatched once and the outcome it gathered is re-judged per
    // latch instead. A bounded dictionary: the frame loop is the only caller, and a
    // frame is handled to completion before the next is read.
    internal const string ExpiredControlReason = "expired";

    private const int ControlCommandLedgerCapacity = 512;
    private readonly ConcurrentDictionary<Guid, ControlDispatchOutcome> _controlCommandLedger = new();
    private readonly ConcurrentQueue<Guid> _controlCommandOrder = new();
    private Guid? _tunnelId;   // -> единый tunnelId
    private Guid? _licenseId;
    private AutoTunnelSlot? _autoTunnelSlot;
    // The licence this client was given, and the licence this tunnel is bound to - which
    // for a client started without a key is only discovered at the handshake. They are
    // separate fields because they legitimately differ. The bound licence is what
    // remembering a key must key on: the key behind it is what reproduces those
    // credentials later. The secret itself stays here, where it has always lived.
    private string? _bindingLicenseSecret;
    private string? _rememberedLicenseSecret;

    /// <summary>Frames pending forwarding to the backend service.</summary>
    private Channel<TunnelFrame> _frameQueue;

    /// <summary>Tracks all active streams.</summary>
    /// <summary>HTTP streams enumerate for cleanup; members cleaned only via CleanupStream.</summary>
    private System.Collections.Concurrent.ConcurrentDictionary<Guid, StreamState>? _activeStreams;
    /// <summary>WebSocket streams — long-lived duplex, excluded from enumeration and upgrade limiting.</summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, WebSocketStreamContext> _webSocketStreams = new();

    /// <summary>Limiter for the number of simultaneously executing backend requests.</summary>
    private readonly int _maxConcurrentBackendRequests = ResolveBackendWorkerCount(Environment.ProcessorCount);

    /// <summary>Backend request worker pool.</summary>
    private Task[] _backendWorkers = Array.Empty<Task>();

    /// <summary>Queue with backend requests pending processing.</summary>
    private readonly Channel<BackendTask> _backendQueue;

    /// <summary>ProxyEntryPayloadReader для чтения данных из ProxyEntry</summary>
    private readonly ProxyEntryPayloadReader _proxyEntryPayloadReader;

    private readonly TunnelServerPayloadReader _tunnelServerPayloadReader;
    private readonly TunnelServerPayloadWriter _tunnelServerPayloadWriter;
    private readonly LimitEnforcer _limitEnforcer;
    private readonly TunnelMetrics _metrics;
    private readonly CircuitBreaker.CircuitBreaker? _circuitBreaker;
    private readonly IEventBus? _eventBus;
    private readonly ITunnelStateMachine? _stateMachine;
    private readonly ILicenseSelector _licenseSelector;

    /// <summary>How long the client waits for a frame from the backend TCP connection before giving up.</summary>
    private readonly TimeSpan _backendReadTimeout;

    /// <summary>
    /// Completed to signal reconnection is needed (ReadLoop failure or server-requested GoAway).
    /// Null when not in RunAsync (consistent with other per-run fields).
    /// </summary>
    private TaskCompletionSource<bool>? _connectionFailedTcs;

    // HTTP health check client
    private HealthCheckClient? _healthCheckClient;
    private string? _publicHealthUrl;

    // Reconnect state
    private int _reconnectAttempts;
    private DateTime _lastReconnectTime = DateTime.MinValue;
    private const int MaxReconnectAttempts = 5;
    private const int ReconnectCooldownSeconds = 30;
    private readonly IWakeSignalSource? _wakeSignal;

    /// <summary>TunnelClient с обновленной архитектурой ProxyEntry.
    /// <paramref name="eventBus"/> and <paramref name="stateMachine"/> are OPTIONAL pluggable
    /// infrastructure (sibling composable patterns, like circuit breaker / limiter): when the
    /// host does not seat them the client behaves exactly as before. When seated, every
    /// connection-state change is BROADCAST as a typed event and can be switched by code.</summary>
    /// <param name="backendReadTimeout">
    /// Idle deadline for all backend stream reads. Null uses the design default (60 s).
    /// Tests pass a short value so an abandoned connection is noticed quickly; production
    /// passes null and gets the default that outlasts a 30 s SSE keep-alive — see the
    /// SendFrame half-close comment in ActivateStreamReverseLoopAsync.
    /// </param>
    /// <param name="licenseSelector">
    /// Chooses the licence from which the first handshake's credentials are taken. When the
    /// client was started without one, and only then: naming one yourself is the override,
    /// and the default selector keeps it readable as such. Null selects the default
    /// automatic selector. Failback is unaffected: it has never sent credentials.
    /// </param>
    /// <param name="wakeSignal">
    /// External nudge that cancels an in-progress control reconnect backoff sleep when the host
    /// suspects the cached reconnect target is stale (rebind recovery, a candidate becoming
    /// usable). Null for embeddings with no such signal. The failback probe NEVER
    /// consults it, whatever is supplied here.
    /// </param>
    public TunnelClient(TunnelClientOptions tunnelClientOptions, SessionLimits? sessionLimits = null, IEventBus? eventBus = null, ITunnelStateMachine? stateMachine = null, ILicenseSelector? licenseSelector = null, TimeSpan? backendReadTimeout = null, IWakeSignalSource? wakeSignal = null)
    {
        _tunnelClientOptions = tunnelClientOptions;
        _eventBus = eventBus;      // OPTIONAL infrastructure (null ⇒ legacy behaviour)
        _stateMachine = stateMachine; // OPTIONAL infrastructure (null ⇒ legacy behaviour)
        _wakeSignal = wakeSignal;
        _licenseSelector = licenseSelector ?? new AutoLicenseSelector();
        _backendReadTimeout = backendReadTimeout ?? TimeSpan.FromSeconds(60);

        // Инициализация ридеров
        _tunnelServerPayloadReader = new TunnelServerPayloadReader(null);
        _tunnelServerPayloadWriter = new TunnelServerPayloadWriter(null);
        _proxyEntryPayloadReader = new ProxyEntryPayloadReader(null);

        _limitEnforcer = new LimitEnforcer(sessionLimits ?? SessionLimits.Default());

        _frameQueue = Channel.CreateBounded<TunnelFrame>(new BoundedChannelOptions(5000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true, // frame loop is the single consumer
            SingleWriter = false  // pool workers race to enqueue locally-generated frames
        });

        _metrics = new TunnelMetrics(null, _limitEnforcer);

        // Инициализация Circuit Breaker
        if (_tunnelClientOptions.EnableCircuitBreaker)
        {
            var cbConfig = CircuitBreakerConfig.Default();
            _circuitBreaker = new CircuitBreaker.CircuitBreaker(cbConfig, "BackendCircuitBreaker");
            ConsoleHelper.WriteLine("[CLIENT] Circuit Breaker ENABLED - protecting backend requests");
        }
        else
        {
            _circuitBreaker = null;
            ConsoleHelper.WriteLine("[CLIENT] Circuit Breaker DISABLED (backward compatible mode)");
        }

        // Очередь для бэкенд-задач
        _backendQueue = Channel.CreateBounded<BackendTask>(new BoundedChannelOptions(5000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false, // workers compete via ReadAllAsync, enforced by _maxConcurrentBackendRequests
            SingleWriter = false  // Multiple workers and HandleSingleBackendRequestAsync can write
        });
    }

    /// <summary>Get current metrics</summary>
    public TunnelMetricsSnapshot GetMetrics() => _metrics.GetSnapshot();

    /// <summary>Get health status</summary>
    public HealthStatus GetHealthStatus() => _metrics.GetHealthStatus();

    /// <summary>Get circuit breaker metrics (if enabled)</summary>
    public CircuitBreakerMetrics? GetCircuitBreakerMetrics() => _circuitBreaker?.GetMetrics();

    public async Task RunAsync(CancellationToken externalToken = default)
    {
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        var ct = _cancellationTokenSource.Token;

        await OuterReconnectLoopAsync(ct);
    }

    public void Stop()
    {
        try
        {
            _cancellationTokenSource?.Cancel();
        }
        catch { }
    }

    private async Task PublishServerContactBeaconAsync(MuxConnectionPool pool, CancellationToken ct)
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                _eventBus?.Publish(
                    new ServerContactObserved
                    {
                        LastContactUtc = pool.LastReceivedUtc,
                        SilenceThreshold = pool.SilenceThreshold
                    });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    internal async ValueTask EnqueueStreamFrameWithBackpressureAsync(TunnelFrame frame, CancellationToken cancellationToken)
    {
        try
        {
            FrameValidator.ValidateFrame(frame);
            await _frameQueue.Writer.WriteAsync(frame, cancellationToken);
        }
        catch (ProtocolException ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Protocol error: {ex.Message} (ErrorCode: {ex.ErrorCode})");
        }
        catch (ChannelClosedException)
        {
            if (frame.Type is TunnelFrameType.HttpRequestEnd or TunnelFrameType.Error or TunnelFrameType.Cancel)
                CleanupStream(frame.StreamId);
        }
    }

    // Called from pool.Run() read thread - must NOT block
    internal void OnFrameReceivedFromPool(TunnelFrame frame)
    {
        try
        {
            FrameValidator.ValidateFrame(frame);
            if (!_frameQueue.Writer.TryWrite(frame))
            {
                ConsoleHelper.WriteLine($"[CLIENT] Frame queue full, dropping frame {frame.Type} stream={frame.StreamId}");
                if (frame.Type is TunnelFrameType.HttpRequestEnd or TunnelFrameType.Error or TunnelFrameType.Cancel)
                    CleanupStream(frame.StreamId);
            }
            else
            {
                ConsoleHelper.WriteLine($"[CLIENT] Queued: {frame.Type} stream={frame.StreamId}");
            }
        }
        catch (ProtocolException ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Protocol error: {ex.Message} (ErrorCode: {ex.ErrorCode})");
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Error handling frame from pool: {ex.Message}");
        }
    }

    // Called from pool.Run() read thread when any connection fails
    private void OnConnectionFailedFromPool(int connectionId, Exception ex)
    {
        ConsoleHelper.WriteLine($"[CLIENT] Connection {connectionId} failed: {ex.Message}");
        _frameQueue.Writer.TryComplete();
        _connectionFailedTcs?.TrySetException(new IOException($"Connection {connectionId} failed: {ex.Message}", ex));
    }

    // Frame loop for pool mode - reads from pool's dispatch channel
    private async Task ProcessFramesLoopAsync(IConnectionPool connectionPool, Guid sessionId, ReverseProxyService? reverseProxy, TcpStreamHandler? tcpStreamHandler, CancellationToken ct)
    {
        ConsoleHelper.WriteLine("[CLIENT ProcessLoop] Started");

        // A queue completed when the previous session ended is replaced, so this session's frames are read.
        if (_frameQueue.Reader.Completion.IsCompleted)
        {
            _frameQueue = Channel.CreateBounded<TunnelFrame>(new BoundedChannelOptions(5000)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = true,
                SingleWriter = false
            });
        }
        
        // Local dictionary for frame processing
        var activeStreams = new ConcurrentDictionary<Guid, StreamState>(concurrencyLevel: 4, capacity: 256);
        _activeStreams = activeStreams;

        try
        {
            await foreach (var frame in _frameQueue.Reader.ReadAllAsync(ct))
            {
                try
                {
                    await HandleFrameAsync(frame, connectionPool, reverseProxy, activeStreams, sessionId, tcpStreamHandler, ct);
                }
                catch (Exception ex)
                {
                    ConsoleHelper.WriteLine($"[CLIENT ProcessLoop] Error handling frame {frame.Type}: {ex.Message}");
                    
                    // Отправляем ошибку обратно в ProxyEntry
                    try
                    {
                        var errorFrame = TunnelFrameFactory.CreateErrorFrame(
                            frame.SessionId,
                            frame.StreamId,
                            StreamErrorCode.InternalStreamError,
                            $"Error handling {frame.Type}: {ex.Message}");

                        await connectionPool.SendFrameAsync(frame.StreamId, errorFrame, ct);
                    }
                    catch
                    {
                    }

                    // Очищаем стрим
                    CleanupStream(frame.StreamId);
                }
            }

            ConsoleHelper.WriteLine("[CLIENT ProcessLoop] Channel closed, exiting");
        }
        catch (OperationCanceledException)
        {
            ConsoleHelper.WriteLine("[CLIENT ProcessLoop] Cancelled");
        }
        finally
        {
            // Очищаем все оставшиеся спримы
            ConsoleHelper.WriteLine($"[CLIENT ProcessLoop] Cleaning up {activeStreams.Count} HTTP + {_webSocketStreams.Count} WS streams");
            foreach (var streamId in activeStreams.Keys.Concat(_webSocketStreams.Keys).Distinct().ToList())
            {
                CleanupStream(streamId);
            }
            activeStreams.Clear();
            ConsoleHelper.WriteLine("[CLIENT ProcessLoop] Stopped");
        }
    }

    internal async Task HandleFrameAsync(TunnelFrame frame, IConnectionPool connectionPool, ReverseProxyService? reverseProxy, ConcurrentDictionary<Guid, StreamState> activeStreams, Guid sessionId, TcpStreamHandler? tcpStreamHandler, CancellationToken ct)
    {
        // Если кто-то еще обращается к this._activeStreams, полезно использовать тот же контейнер,
        // чтобы не было рассинхронизации.
        _activeStreams = activeStreams;

        switch (frame.Type)
        {
            case TunnelFrameType.Error:
                await HandleErrorFrameAsync(frame, activeStreams);
                break;

            case TunnelFrameType.Cancel:
                await HandleCancelFrameAsync(frame, activeStreams);
                break;

            case TunnelFrameType.HttpGoAway:
                await HandleGoAwayFrameAsync(frame);
                break;

            case TunnelFrameType.HttpRequestStart:
                await HandleOpenRequestStreamFrameAsync(frame, connectionPool, activeStreams, sessionId, tcpStreamHandler, ct);
                break;

            case TunnelFrameType.HttpRequestBody:
                await HandleDataRequestStreamFrameAsync(frame, connectionPool, activeStreams, sessionId, tcpStreamHandler, ct);
                break;

            case TunnelFrameType.HttpRequestEnd:
                // Закрытие запроса обрабатывается пулом бэкенд-воркеров
                var backendTask = new BackendTask(
                    async () =>
                    {
                        await HandleCloseRequestStreamFrameAsync(frame, connectionPool, reverseProxy, activeStreams, sessionId, tcpStreamHandler, ct);
                    }
                );
                await _backendQueue.Writer.WriteAsync(backendTask, ct);
                break;

            case TunnelFrameType.Pong:
                ConsoleHelper.WriteLine("[CLIENT] Heartbeat PONG received from ProxyEntry");
                _metrics.RecordPongReceived();
                _autoTunnelSlot?.TouchServing();
                break;

            case TunnelFrameType.WindowUpdate:
                HandleWindowUpdateFrame(frame, activeStreams);
                break;

            case TunnelFrameType.ReconnectRequest:
                HandleReconnectRequestFrame();
                break;

            case TunnelFrameType.ControlCommand:
                await HandleTunnelControlFrameAsync(frame, connectionPool, sessionId);
                break;

            default:
                ConsoleHelper.WriteLine($"[CLIENT] Unexpected frame type: {frame.Type}");
                break;
        }
    }

    private void HandleReconnectRequestFrame()
    {
        try
        {
            _frameQueue.Writer.Complete();
        }
        catch (InvalidOperationException)
        {
        }

        _connectionFailedTcs?.TrySetException(new IOException("Connection lost"));
    }

    /// <summary>
    /// Dispatch a control command received on a live session, without dropping
    /// the session. The command is validated against this agent's derived and
    /// locally persisted section 14 control state, deduplicated across the various
    /// paths it may be delivered over, and answered with a ControlAck whose
    /// outcome reflects what the supervisor actually did.
    /// </summary>
    internal async Task HandleTunnelControlFrameAsync(TunnelFrame frame, IConnectionPool connectionPool, Guid sessionId)
    {
        if (frame.Type != TunnelFrameType.ControlCommand)
        {
            return;
        }

        ControlEnvelope? envelope;
        try
        {
            envelope = DashboardControlJson.Deserialize<ControlEnvelope>(frame.Payload.Span);
        }
        catch (JsonException ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Dropping malformed control command: {ex.Message}");
            return;
        }

        if (envelope is null)
        {
            return;
        }

        // Two layers, neither of which the ProxyEntry is trusted to have applied: the
        // envelope checks that cannot yet have a local answer (the contract the command
        // says it speaks, and - at two versions - the signature it says it is signed with),
        // and the full section 14 hard-rule list - present identity, replay window, and
        // the control state persisted from every executable command - against the
        // signed-by-the-server document that state came from. Before anything is seated,
        // this agent has no such document, and the command is rejected cleanly.
        Action<string>? verifierNotice = null;
        if (_tunnelClientOptions.CommandVerifier is { } reportVerifier)
        {
            void PublishVerifierNotice(string message)
            {
                _eventBus?.Publish(new LogMessageReceived
                {
                    Timestamp = DateTimeOffset.UtcNow,
                    Level = "WARNING",
                    Message = message
                });
            }

            verifierNotice = PublishVerifierNotice;
            reportVerifier.SetNoticeSink(verifierNotice);
        }
        var decision = ControlCommandGate.Evaluate(
            envelope,
            _tunnelClientOptions.Protocol,
            _tunnelClientOptions.CommandVerifier,
            IsInControlScope,
            IsControlCommandExpired);
        if (decision.Outcome is not null)
        {
            await DispatchControlFrameAsync(
                connectionPool,
                TunnelFrame.CreateControl(TunnelFrameType.ControlAck, sessionId, DashboardControlJson.Serialize(decision.Outcome)));
            return;
        }

        // Before the aggregate hard-rule decision, because durable authority advances only
        // for a command that actually executes.
        // The duplicate rule comes first: a duplicate ack must answer for the command as
        // first judged, never for what the (possibly already-advanced) control state says
        // now - otherwise a running tunnel would bounce.
        if (_controlCommandLedger.TryGetValue(envelope.CommandId, out var rememberedOutcome))
        {
            ConsoleHelper.WriteLine(
                $"[CLIENT] Control command {envelope.CommandId} is a duplicate - re-acking.",
                ConsoleColor.DarkGray);
            await DispatchControlFrameAsync(
                connectionPool,
                TunnelFrame.CreateControl(
                    TunnelFrameType.ControlAck,
                    sessionId,
                    DashboardControlJson.Serialize(rememberedOutcome))).ConfigureAwait(false);
            return;
        }

        var hardRuleVerdict = this.DecisionEvaluatorValueForExecutionContext(envelope);
        var (hardRuleDecision, decisionContext) = (hardRuleVerdict.Decision, hardRuleVerdict.Context);
        var hardError = (hardRuleDecision as ControlCommandDecision.Error)?.Value
            ?? (hardRuleDecision as ControlCommandDecision.Rejected)?.Value;
        if (hardError is not null)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Control command {envelope.CommandId} failed section 14 hard rules: {hardError}");
            await DispatchControlFrameAsync(
                connectionPool,
                TunnelFrame.CreateControl(
                    TunnelFrameType.ControlAck,
                    sessionId,
                    DashboardControlJson.Serialize(
                        ControlOutcome.Rejected(hardError, decisionContext.TunnelState.State)))).ConfigureAwait(false);
            return;
        }

        var setStateDesiredState = StateMachine.PublicContract.ControlApplyState.ParseDesiredState(envelope.Op);
        if (setStateDesiredState is not null)
        {
            StateMachine.PublicContract.ControlApplyState.ApplyState(decisionContext.ControlState, setStateDesiredState);
        }

        if (!RecordControlStateFromEnvelope(decisionContext.ControlState, decisionContext.TunnelState, envelope, out var recordError))
        {
            await DispatchControlFrameAsync(
                connectionPool,
                TunnelFrame.CreateControl(
                    TunnelFrameType.ControlAck,
                    sessionId,
                    DashboardControlJson.Serialize(
                        ControlOutcome.Rejected(recordError ?? "failed to record section 14 control state", decisionContext.TunnelState.State)))).ConfigureAwait(false);
            return;
        }

        ConsoleHelper.WriteLine($"[CLIENT] Control command {envelope.Op} ({envelope.CommandId}) accepted section 14 hard rules.");

        var outcome = await DispatchControlCommandAsync(envelope).ConfigureAwait(false);

        RememberControlCommand(envelope.CommandId);
        _controlCommandLedger[envelope.CommandId] = outcome;

        await DispatchControlFrameAsync(
            connectionPool,
            TunnelFrame.CreateControl(TunnelFrameType.ControlAck, sessionId, DashboardControlJson.Serialize(outcome)));
    }

    /// <summary>
    /// The envelope is proof of authority only when it is *our* envelope: for this
    /// tunnel and, once the session has carried one, this licence. Without the check,
    /// any deployment reachable by several licences trusted a command addressed to a
    /// different tunnel, because the transaction argument accepts any proven server -
    /// "the ProxyEntry delivered it" is not authorisation for every tunnel it carries.
    /// The denial is the client's own fact (the ack travels back), never a silent drop.
    /// </summary>
    internal bool IsInControlScope(ControlEnvelope envelope, out string reason)
    {
        if (EffectiveTunnelId is not { } tunnel
            || tunnel == Guid.Empty)
        {
            reason = "out-of-scope: this agent has no tunnel identity yet";
            return false;
        }

        if (envelope.TunnelId != tunnel)
        {
            reason = "out-of-scope: the command names a different tunnel";
            return false;
        }

        if (_licenseId is { } scopedLicense
            && scopedLicense != Guid.Empty
            && envelope.LicenseId != scopedLicense)
        {
            reason = "out-of-scope: the command names a different licence";
            return false;
        }

        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// A command carrying a deadline may still be bound for this tunnel while its
    /// agent - the owning supervisor - is gone: acking it as applied-but-irrelevant
    /// lies to the dashboard (a stopped agent is not stopping anything), and applying
    /// it would disturb a tunnel the licence holder did not intend. With no owning
    /// supervisor there is no apply and no ack: the command expires where it was
    /// sent, and the ProxyEntry's own expiry path resolves it for the control plane.
    /// </summary>
    internal static bool IsControlCommandExpired(ControlEnvelope envelope, DateTimeOffset nowUtc)
        => envelope.DeadlineUtc != default && envelope.DeadlineUtc < nowUtc;

    private void RememberControlCommand(Guid commandId)
    {
        _controlCommandOrder.Enqueue(commandId);

        while (_controlCommandOrder.Count > ControlCommandLedgerCapacity
               && _controlCommandOrder.TryDequeue(out var evicted))
        {
            _controlCommandLedger.TryRemove(evicted, out _);
        }
    }

    private async Task<ControlDispatchOutcome> DispatchControlCommandAsync(ControlEnvelope envelope)
    {
        if (envelope.Op == "query-status")
        {
            return ControlDispatchOutcome.Applied("running");
        }

        // Nothing in this client can tear a live tunnel down and build it again in
        // place. stop, then start, is the pair.
        if (envelope.Op == "restart")
        {
            return ControlDispatchOutcome.Unsupported(
                "running",
                "restart is not implemented by this agent - issue stop, then start");
        }

        if (_eventBus is null)
        {
            return ControlDispatchOutcome.Unsupported("running", "this agent has no event bus to dispatch on");
        }

        var isStart = envelope.Op == "start";
        var subscribers = isStart
            ? _eventBus.GetSubscriberCount<StartRequested>()
            : _eventBus.GetSubscriberCount<StopRequested>();
        if (subscribers == 0)
        {
            // Nobody to answer - and absence of a supervisor is the agent's own fact,
            // not a guess: the ack still travels.
            return ControlDispatchOutcome.Unsupported("running", "no supervisor is attached to this agent");
        }

        Task<ControlDispatchOutcome> dispatched;
        if (isStart)
        {
            var request = new StartRequested
            {
                CommandId = envelope.CommandId,
                TunnelId = envelope.TunnelId,
                LicenseId = envelope.LicenseId,
                IssuedBy = envelope.IssuedBy,
                Reason = envelope.Reason,
                DeadlineUtc = envelope.DeadlineUtc
            };
            _eventBus.Publish(request);
            dispatched = request.Dispatched;
        }
        else
        {
            var request = new StopRequested
            {
                CommandId = envelope.CommandId,
                TunnelId = envelope.TunnelId,
                LicenseId = envelope.LicenseId,
                IssuedBy = envelope.IssuedBy,
                Reason = envelope.Reason,
                DeadlineUtc = envelope.DeadlineUtc
            };
            _eventBus.Publish(request);
            dispatched = request.Dispatched;
        }

        ControlDispatchOutcome outcome;
        try
        {
            outcome = await dispatched.WaitAsync(ControlDispatchBudget(envelope)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // The subscriber was attached, the command was delivered - the dispatcher
            // failed to answer - so "no supervisor" would be a lie to the dashboard.
            return ControlDispatchOutcome.Rejected("running", "the dispatcher did not answer within the command budget");
        }

        if (!isStart && outcome.Result == "applied")
        {
            // A control-plane stop is a command the stopped agent obeys, not a failure -
            // the listeners are down, the forwarding path is gone, and the state moves
            // on its own event, not through the carrier having dropped.
            PublishControlPlaneStop(envelope);
        }

        return outcome;
    }

    private void PublishControlPlaneStop(ControlEnvelope envelope) => _eventBus?.Publish(new TunnelStateChanged
    {
        OldState = (TunnelState?)_stateMachine?.CurrentState ?? TunnelState.Connected,
        NewState = TunnelState.Stopped,
        Reason = envelope.Reason,
        DisconnectReason = DisconnectedReason.ControlPlaneStop
    });

    /// <summary>
    /// Resolve the section 14 startup intent from the ownership-verified
    /// desired-tunnel-state query rows.
    ///
    /// A tunnel with NO desired-state row yields no readable intent. A tunnel whose
    /// rows all agree is whatever those rows say it is. Rows that disagree are not
    /// coherent, and neither stopping nor running is the safe guess.
    /// </summary>
    internal static StartupIntent ReadStartupIntent(
        IReadOnlyList<DesiredTunnelState>? desiredTunnelStates,
        Guid tunnelId)
    {
        if (desiredTunnelStates is null || tunnelId == Guid.Empty)
        {
            return StartupIntent.Unreadable;
        }

        string? rowState = null;
        foreach (var record in desiredTunnelStates)
        {
            if (record is null || record.TunnelId != tunnelId)
            {
                continue;
            }

            if (rowState is not null && !string.Equals(rowState, record.DesiredState, StringComparison.Ordinal))
            {
                return StartupIntent.Unreadable;
            }

            rowState = record.DesiredState;
        }

        return rowState switch
        {
            "stopped" => StartupIntent.Stopped,
            "running" => StartupIntent.Running,
            _ => StartupIntent.Unreadable
        };
    }

    /// <summary>
    /// Make sure this agent is section 14 Running in local owned state before doing
    /// anything at all, so that an operator-issued stop survives a client restart.
    ///
    /// Startup intent comes only from the ownership-verified
    /// <c>desired-tunnel-state</c> query:
    /// this path needs a live verified ProxyEntry session - and public hosts are a
    /// *list* with a failback policy for a reason, so no single host is privileged
    /// for it. A failed query means the agent starts Running on its existing rules
    /// and the loop retries.
    /// </summary>
    /// <returns>
    /// The intent that was established - exposed so tests on the real startup path can
    /// observe the decision rather than only the state file the decision eventually writes.
    /// </returns>
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Keeps the startup signature stable while later startup rules land")]
    internal async Task<StartupIntent> ApplyStartupIntentAsync(
        IReadOnlyList<DesiredTunnelState>? desiredTunnelStates,
        Guid tunnelId,
        Guid licenseId,
        CancellationToken cancellationToken)
    {
        var controlState = _tunnelClientOptions.DesiredTunnelStateStore;
        if (!controlState.TryGet(tunnelId, out var existing) || existing is null)
        {
            // Nothing local to reconcile toward.
            return StartupIntent.Unknown;
        }

        // Hard-rule gate with no envelope yet - the only exit that can pass is the one
        // below, where the locally-owned record already matches what this start will do.
        var startupDecision = ControlCommandDecisionEvaluator.Evaluate(
            null,
            _tunnelClientOptions.Protocol,
            tunnelId,
            licenseId,
            controlState,
            currentTunnelState: existing.State);
        if (startupDecision is ControlCommandDecision.Error error)
        {
            ConsoleHelper.WriteLine(
                $"[CLIENT] Startup desired state rejected by section 14 hard rules: {error.Value}. Waiting for a safe tunnel state record.");
            return StartupIntent.Unreadable;
        }

        var intent = ReadStartupIntent(desiredTunnelStates, tunnelId);
        if (intent == StartupIntent.Running
            && string.Equals(existing.DesiredState, "running", StringComparison.Ordinal))
        {
            return StartupIntent.Running;
        }

        switch (intent)
        {
            case StartupIntent.Stopped:
                {
                    var nowUtc = DateTimeOffset.UtcNow;
                    var stoppedRow = new DesiredTunnelState
                    {
                        TunnelId        = tunnelId,
                        LicenseId       = licenseId,
                        DesiredState    = "stopped",
                        ChangedAtUtc    = null,
                        // Null, not default: the operator acted now, they are not a
                        // command - and a row that mimicked one would argue its case,
                        // and poison the seat-once memory this write feeds.
                        LastControlCommandIdAtUtc = null,
                        LastControlCommandId      = null,
                        ObservedAtUtc   = nowUtc,
                        State           = (TunnelRuntimeState)existing.State.State,
                        OutboxRowPushattempts = 0,
                        OutboxRowLastAttempt  = default,
                        OutboxRowLastError    = null,
                        OutboxRowAcked        = false,
                        OutboxRowReceivedAtUtc = nowUtc
                    };
                    await controlState.WriteAsync(stoppedRow, cancellationToken);
                    return StartupIntent.Stopped;
                }
            case StartupIntent.Running:
                return StartupIntent.Running;
            case StartupIntent.Unreadable:
                ConsoleHelper.WriteLine(
                    $"[CLIENT] Desired tunnel state for tunnel {tunnelId} is unreadable. "
                    + "Waiting for an unambiguous tunnel state record.");
                return StartupIntent.Unreadable;
            default:
                return StartupIntent.Unknown;
        }
    }
}
