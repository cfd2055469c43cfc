/*
 * Connects a bounded frame queue, a stream dispatcher, backend worker queues and a control-command
 * path around one tunnel connection. Frames from the connection pool enter _frameQueue in one of
 * two ways: a non-blocking TryWrite that drops frames when the queue is full, or an awaited write
 * that applies backpressure. ProcessFramesLoopAsync is the queue's single reader and routes each
 * frame through HandleFrameAsync, which hands stream closes to _backendQueue for the multi-reader
 * workers. Start and stop commands are checked by IsInControlScope, then published on the event
 * bus, and the client waits for the subscriber to complete the command's Dispatched task. A pool
 * failure or a reconnect request completes the frame queue and faults _connectionFailedTcs, which
 * ends the loop and cleans up every open stream. The effective tunnel identity is the learned
 * binding, then the pinned id, then the stored auto-slot id.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Tunnel.ClientCore.CircuitBreaker;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Handshake;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Licensing;
using Tunnel.ClientCore.Lifecycle;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Monitoring;
using Tunnel.ClientCore.Reconnect;
using Tunnel.ClientCore.StateMachine;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Telemetry;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel.ClientCore.WebSocket;
using Tunnel2.ProxyEntry.Client;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Exceptions;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Validation;

namespace Tunnel.ClientCore;

/// <summary>
/// Clean Tunnel Client - matches Server flow exactly
/// </summary>
public sealed partial class TunnelClient : IDisposable
{
    // Fields
    private readonly TunnelClientOptions _tunnelClientOptions;
    /// <summary>
    /// Stop cancels this through a null-conditional call, so calling Stop before a run has created
    /// a source does nothing.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;

    // Assigned from the server's registration exchange once the handshake completes.
    // Running as a generic supervisor instance leaves these empty until then.
    private Guid? _tunnelId;
    /// <summary>
    /// IsInControlScope compares a command's licence against this only when it is set and not
    /// Guid.Empty, so an unbound agent accepts any licence id.
    /// </summary>
    private Guid? _licenseId;

    // A --auto client slot held for the life of the run, and the licence key that
    // should be written to disk once the server has accepted it.
    private AutoTunnelSlot? _autoTunnelSlot;
    /// <summary>
    /// The key RememberLicenseKey writes. _rememberedLicenseSecret holds the last key written, so
    /// repeated calls with the same key (ordinal comparison) skip the store.
    /// </summary>
    private string? _bindingLicenseSecret;
    private string? _rememberedLicenseSecret;

    /// <summary>
    /// Exposes only the learned binding; frames use EffectiveTunnelId, which falls back to the
    /// pinned or stored id.
    /// </summary>
    public Guid? TunnelId => _tunnelId;

    public Guid? LicenseId => _licenseId;

    /// <summary>
    /// Effective tunnel identity used in every frame sent to the server.
    /// The learned binding wins once registration succeeds; until then the
    /// static identity carries the side channel - the pinned --tunnel-id, or
    /// the persisted auto-slot id.
    /// </summary>
    internal Guid? EffectiveTunnelId => ResolveEffectiveTunnelId(
        _tunnelId,
        _tunnelClientOptions.RequestedTunnelId ?? _autoTunnelSlot?.StoredTunnelId);

    /// <summary>
    /// Resolves an --auto client slot for this run and remembers its id as the
    /// effective tunnel identity. Returns the slot id, or null when auto
    /// identity does not apply (forced replacement, no auto identity or no licence key).
    /// </summary>
    internal Guid? PrepareAutoTunnelSlot(
        string? licenseSecret,
        bool forceReplace,
        CancellationToken cancellationToken = default)
    {
        // Cleared first so a slot from an earlier call does not survive a call that returns null;
        // EffectiveTunnelId, RememberAutoTunnel and the Pong handler all read this field.
        _autoTunnelSlot = null;
        // Any one of these skips auto identity: a forced replacement, no configured
        // AutoTunnelIdentity, or a licence key that is null, empty or whitespace.
        if (forceReplace || _tunnelClientOptions.AutoTunnelIdentity is not { } identity || string.IsNullOrWhiteSpace(licenseSecret))
        {
            return null;
        }

        // AnnounceSlotWait is passed as the callback, so any wait message from Resolve reaches
        // both the console and the event bus.
        _autoTunnelSlot = identity.Resolve(licenseSecret, _tunnelClientOptions.Protocol,
            cancellationToken, AnnounceSlotWait);
        // Returns the slot's ClientInstanceId. EffectiveTunnelId uses the slot's StoredTunnelId
        // instead.
        return _autoTunnelSlot.ClientInstanceId;
    }

    /// <summary>
    /// A coded slot that is claimed elsewhere does not fail - it waits for the
    /// other copy of the agent to let go. Anything launched without a console is
    /// only ever visible in the log, so the wait has to announce itself there.
    /// </summary>
    private void AnnounceSlotWait(string message)
    {
        ConsoleHelper.WriteLine(message, ConsoleColor.Yellow);
        // The bus is optional; without it the message reaches only the console.
        _eventBus?.Publish(new LogMessageReceived { Level = "WARNING", Message = "[SLOT] " + message });
    }

    /// <summary>
    /// Writes the licence key to disk once, after the server has accepted it -
    /// never for a key that was supplied but refused. Best effort: an
    /// unreadable location must not take the tunnel down.
    /// </summary>
    internal void RememberLicenseKey()
    {
        // Returns early when no store is configured, when there is no binding key, or when this
        // exact key was already written.
        if (_tunnelClientOptions.LicenseKeyStore is not { } store
            || string.IsNullOrWhiteSpace(_bindingLicenseSecret)
            || string.Equals(_rememberedLicenseSecret, _bindingLicenseSecret, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            // _rememberedLicenseSecret is set only after Remember returns. A store that throws
            // leaves it unchanged, so a later call tries again.
            store.Remember(_bindingLicenseSecret);
            _rememberedLicenseSecret = _bindingLicenseSecret;
            // The key is valid, so the client side identity is FOR IT - remembered
            // once, under its id.
            _autoTunnelSlot?.RememberTarget(
                _tunnelClientOptions.BackendHost, _tunnelClientOptions.BackendPort);
        }
        catch (Exception)
        {
            // A caught exception can carry the resolved path, so it is not shown.
            ConsoleHelper.WriteLine("[CLIENT] The licence key could not be kept for remote start on this computer.",
                ConsoleColor.Yellow);
        }
    }

    /// <summary>
    /// Lets a test set the key RememberLicenseKey will write without going through a handshake.
    /// </summary>
    internal void SetBindingLicenseSecretForTesting(string? licenseSecret)
        => _bindingLicenseSecret = licenseSecret;

    /// <summary>
    /// Remembers an id the server chose in the auto slot - never when the
    /// operator pinned a --tunnel-id.
    /// </summary>
    internal void RememberAutoTunnel(Guid tunnelId)
    {
        // A --tunnel-id the operator typed is never remembered.
        if (_autoTunnelSlot is not null && !_tunnelClientOptions.RequestedTunnelId.HasValue)
        {
            // Reached only when an auto slot exists and no --tunnel-id was requested, so a pinned
            // id is never written to the slot.
            _autoTunnelSlot.Remember(tunnelId);
        }
    }

    /// <summary>
    /// A learned binding wins once registration succeeds; until then a pinned id
    /// (or the persisted auto-slot id) is the side channel. Pure, so the
    /// first-handshake rule is testable without a live host.
    /// </summary>
    internal static Guid? ResolveEffectiveTunnelId(Guid? learned, Guid? requested) => learned ?? requested;

    // PURE, so the pool sizing is proven by a test without spawning a thousand
    // workers. Two workers per logical processor, floored for a small box and capped
    // so a large one cannot open an unbounded number of concurrent HTTP connections.
    internal const int MinBackendWorkers = 8;
    /// <summary>
    /// Together with MinBackendWorkers, this sets the bounds that ResolveBackendWorkerCount clamps
    /// to.
    /// </summary>
    internal const int MaxBackendWorkers = 50;

    /// <summary>
    /// Examples: 2 processors give 4, raised to 8; 16 give 32, kept; 64 give 128, capped at 50.
    /// </summary>
    internal static int ResolveBackendWorkerCount(int processorCount)
        => Math.Clamp(processorCount * 2, MinBackendWorkers, MaxBackendWorkers);

    // Test seam: live WebSocket streams, so a test can prove the supervisor's queue
    // is released even though a WebSocket never passes through _activeStreams.
    internal int ActiveWebSocketStreamCount => _webSocketStreams.Count;
    /// <summary>
    /// The indexer overwrites any context already stored under the same StreamId.
    /// </summary>
    internal void RegisterWebSocketStreamForTest(WebSocketStreamContext context) => _webSocketStreams[context.StreamId] = context;

    // Test seam: the processing loop keeps its own local dictionary, so a test that
    // drives HandleFrameAsync directly shares it here.
    internal void SetActiveStreamsForTest(ConcurrentDictionary<Guid, StreamState> streams) => _activeStreams = streams;

    // Test seam: the limit enforcer's own stream count.
    internal int LimitActiveStreamCount => _limitEnforcer.GetStatistics().ActiveStreams;
    /// <summary>
    /// The boolean result is discarded. Only what CanCreateStream records in the enforcer shows up
    /// in LimitActiveStreamCount.
    /// </summary>
    internal void RecordStreamOpenForTest(Guid streamId) => _limitEnforcer.CanCreateStream(streamId);

    /// <summary>
    /// Test seam: fills the bounded frame queue to capacity so a supervisor read on
    /// another connection finds it full.
    /// </summary>
    internal void FillFrameQueueForTest()
    {
        // One frame instance with an empty payload is written over and over; only the count of
        // queued items matters.
        var filler = new TunnelFrame
        {
            Type = TunnelFrameType.DataRequestStream,
            SessionId = Guid.NewGuid(),
            StreamId = Guid.NewGuid(),
            Payload = [],
        };
        // With FullMode Wait, TryWrite returns false instead of blocking once the 5000-slot queue
        // is full. It also returns false at once if the writer has been completed, so the loop
        // always ends.
        while (_frameQueue.Writer.TryWrite(filler))
        {
        }
    }

    // Sub-services
    private Task _httpAnalyzerTask = Task.CompletedTask;

    // The id the server gave this instance, carried on every outbound log line.
    private readonly TunnelCorrelationContext _correlation = new();

    // Every control command's outcome, keyed by its CommandId. Bounded and
    // insertion-ordered, because the answer is immutable once produced - a command is
    // never both applied and rejected - and an eviction only costs a duplicate.
    private const int ControlCommandLedgerCapacity = 512;
    /// <summary>
    /// Holds each command's outcome. RememberControlCommand evicts entries from it in insertion
    /// order.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ControlDispatchOutcome> _controlCommandLedger = new();
    /// <summary>
    /// Records ids in arrival order, so the oldest id is the one evicted once the count passes
    /// ControlCommandLedgerCapacity.
    /// </summary>
    private readonly ConcurrentQueue<Guid> _controlCommandOrder = new();
    private readonly IWakeSignalSource? _wakeSignal;
    private readonly ITunnelStateMachine? _stateMachine;
    private readonly ILicenseSelector _licenseSelector;
    private readonly TunnelServerPayloadReader _tunnelServerPayloadReader;
    private readonly TunnelServerPayloadWriter _tunnelServerPayloadWriter;
    private readonly LimitEnforcer _limitEnforcer;
    private readonly TunnelMetrics _metrics;
    /// <summary>
    /// Null when EnableCircuitBreaker is off; GetCircuitBreakerMetrics then returns null.
    /// </summary>
    private readonly CircuitBreaker.CircuitBreaker? _circuitBreaker;

    /// <summary>
    /// The bounded, single-reader queue between the pool's receive callbacks and
    /// ProcessFramesLoopAsync. Completing its writer ends the session's processing loop.
    /// </summary>
    private Channel<TunnelFrame> _frameQueue;
    /// <summary>
    /// Set in the constructor; it is 60 seconds when no value is passed.
    /// </summary>
    private readonly TimeSpan _backendReadTimeout;
    // Single connection failure tracking
    private readonly int _maxConcurrentBackendRequests = ResolveBackendWorkerCount(Environment.ProcessorCount);
    /// <summary>
    /// Faulted by a pool connection failure or a server reconnect request. TrySetException on a
    /// null-conditional reference means an unset or already-faulted source is left as it is.
    /// </summary>
    private TaskCompletionSource<bool>? _connectionFailedTcs;

    // Event sub-services
    private readonly IEventBus? _eventBus;

    // Backend worker pools
    // Legacy High-Performance Backend Queue
    private Channel<BackendTask> _backendQueue;
    /// <summary>
    /// Empty until workers are started, so code that enumerates it before then finds nothing.
    /// </summary>
    private Task[] _backendWorkers = [];

    // Reconnection state tracking
    private DateTime _lastReconnectTime = DateTime.MinValue;
    private int _reconnectAttempts = 0;

    // WebSocket stream tracking (separate from HTTP streams)
    private readonly ConcurrentDictionary<Guid, WebSocketStreamContext> _webSocketStreams = new();
    private HealthCheckClient? _healthCheckClient;
    private string? _publicHealthUrl;

    /// <summary>
    /// Internal and settable so another TimeProvider can replace the system clock.
    /// </summary>
    internal TimeProvider ManagedReadClock { get; set; } = TimeProvider.System;

    /// <summary>
    /// Generated once per client instance and fixed for its lifetime, across reconnects.
    /// </summary>
    private readonly Guid _managedAttemptId = Guid.NewGuid();

    // Active streams tracking for cleanup
    private ConcurrentDictionary<Guid, StreamState>? _activeStreams;

    // Reconnection constants
    private const int MaxReconnectAttempts = 5;
    private const int ReconnectCooldownSeconds = 30;

    /// <summary>
    /// The exact reason the server puts on an `expired` goodbye. It is
    /// the ONLY goodbye reason that is a verdict on the LICENCE itself - every other
    /// reason is about this finite CONNECTION (`closed`, `drain`, `grace-expired`,
    /// `restart`) and leaves the licence valid.
    /// </summary>
    internal const string ExpiredControlReason = "expired";

    /// <summary>The operator's one-shot start permit.</summary>
    private readonly ExplicitManualStart? _explicitManualStart;

    /// <summary>
    /// Set from the CURRENT session's
    /// <c>ControlFeatures.VersionedIntent</c>, cleared at session reset, so a command that the server
    /// gates on the now-settled backend floor is refused CLOSED with `needs-upgrade` against an
    /// un-granted session - never a legacy start/stop where a versioned command is expected.
    /// </summary>
    private bool _versionedIntentGranted;

    // The identity of the WebSocket upgrade this client actually completed: the
    // upgrade-authenticated session id and the negotiated protocol.
    private Guid _authenticatedSessionId;
    private SessionProtocol? _authenticatedProtocol;

    // Whether UPLINK senders (heartbeat, health-check, reconnect request)
    // are allowed to transmit. Reset to false when the session ends so reconnect
    // always runs the handshake again.
    private volatile bool _managedUplinksReady;
    private int _managedReadyPublished;
    /// <summary>
    /// Assigned by both ProcessFramesLoopAsync and HandleFrameAsync, so a test that calls
    /// HandleFrameAsync directly also sets it.
    /// </summary>
    private TcpStreamHandler? _managedFrameHandler;

    public TunnelClient(
        TunnelClientOptions tunnelClientOptions,
        SessionLimits? sessionLimits = null,
        IEventBus? eventBus = null,
        ITunnelStateMachine? stateMachine = null,
        ILicenseSelector? licenseSelector = null,
        TimeSpan? backendReadTimeout = null,
        IWakeSignalSource? wakeSignal = null,
        ExplicitManualStart? explicitManualStart = null)
    {
        _tunnelClientOptions = tunnelClientOptions;
        _eventBus = eventBus;
        _stateMachine = stateMachine;
        _wakeSignal = wakeSignal;
        _explicitManualStart = explicitManualStart;
        // Falls back to AutoLicenseSelector when no selector is injected.
        _licenseSelector = licenseSelector ?? new AutoLicenseSelector();
        _backendReadTimeout = backendReadTimeout ?? TimeSpan.FromSeconds(60);

        // The typed null cast selects the constructor overload that takes a logger; the same
        // pattern applies to the two lines below.
        _tunnelServerPayloadReader = new TunnelServerPayloadReader((ILogger<TunnelServerPayloadReader>?)null);
        _tunnelServerPayloadWriter = new TunnelServerPayloadWriter((ILogger<TunnelServerPayloadWriter>?)null);
        _proxyEntryPayloadReader = new ProxyEntryPayloadReader((ILogger<ProxyEntryPayloadReader>?)null);

        // SessionLimits.Default() is used when no limits are passed. The same enforcer is shared
        // with _metrics below.
        _limitEnforcer = new LimitEnforcer(sessionLimits ?? SessionLimits.Default());

        // Capacity 5000 in Wait mode: WriteAsync waits for space when the queue is full, while
        // TryWrite returns false. SingleReader fits because ProcessFramesLoopAsync is the only
        // reader; pool callbacks write from many threads.
        var queueOptions = new BoundedChannelOptions(5000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        };
        _frameQueue = Channel.CreateBounded<TunnelFrame>(queueOptions);

        // Metrics read stream counts from the same LimitEnforcer, so snapshots match what the
        // enforcer allows.
        _metrics = new TunnelMetrics(null, _limitEnforcer);

        if (_tunnelClientOptions.EnableCircuitBreaker)
        {
            // Built with default settings and a fixed name. The constructor logs which mode is
            // active either way.
            _circuitBreaker = new CircuitBreaker.CircuitBreaker(CircuitBreakerConfig.Default(), "BackendCircuitBreaker");
            ConsoleHelper.WriteLine("[CLIENT] Circuit Breaker ENABLED - protecting backend requests");
        }
        else
        {
            _circuitBreaker = null;
            ConsoleHelper.WriteLine("[CLIENT] Circuit Breaker DISABLED (backward compatible mode)");
        }

        // Same capacity and wait behaviour as the frame queue, but several backend workers read
        // from it concurrently.
        var backendQueueOptions = new BoundedChannelOptions(5000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false, // Multiple workers read from this queue
            SingleWriter = false
        };
        _backendQueue = Channel.CreateBounded<BackendTask>(backendQueueOptions);
    }

    /// <summary>
    /// Gives each session fresh frame and backend queues: the previous session completed its
    /// writers when it ended, so a reused instance would otherwise end its next session at once.
    /// </summary>
    private void ResetSessionQueues()
    {
        _frameQueue = Channel.CreateBounded<TunnelFrame>(new BoundedChannelOptions(5000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false
        });
        _backendQueue = Channel.CreateBounded<BackendTask>(new BoundedChannelOptions(5000)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = false,
            SingleWriter = false
        });
        _backendWorkers = [];
        _managedReadSession = null;
        _managedUplinksReady = false;
    }

    // Public accessors for sub-services
    public TunnelMetricsSnapshot GetMetrics() => _metrics.GetSnapshot();
    public HealthStatus GetHealthStatus() => _metrics.GetHealthStatus();
    public CircuitBreaker.CircuitBreakerMetrics? GetCircuitBreakerMetrics() => _circuitBreaker?.GetMetrics();

    public void Stop()
    {
        // Cancel can throw, for example on a disposed source or when a cancellation callback
        // throws. Swallowing the exception lets Stop be called at any point.
        try { _cancellationTokenSource?.Cancel(); }
        catch { }
    }

    /// <summary>
    /// Every 2 seconds, publishes the pool's last-received time and silence threshold so
    /// subscribers can judge whether the server is still in contact. Ends quietly on cancellation.
    /// </summary>
    private async Task PublishServerContactBeaconAsync(
        MuxConnectionPool pool, CancellationToken ct)
    {
        try
        {
            // The using disposes the timer. Cancelling ct makes WaitForNextTickAsync throw
            // OperationCanceledException, which the catch below absorbs.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                _eventBus?.Publish(new ServerContactObserved
                {
                    LastContactUtc = pool.LastReceivedUtc,
                    SilenceThreshold = pool.SilenceThreshold,
                });
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// A default (unset) deadline never expires. A deadline one second before nowUtc is expired; a
    /// deadline equal to nowUtc is not, because the comparison is strict.
    /// </summary>
    internal static bool IsControlCommandExpired(ControlEnvelope envelope, DateTimeOffset nowUtc)
        => envelope.DeadlineUtc != default && envelope.DeadlineUtc < nowUtc;

    /// <summary>
    /// Only the order queue is written here; the caller stores the outcome in the ledger. With
    /// capacity 512, the 513th id evicts the first id's ledger entry.
    /// </summary>
    private void RememberControlCommand(Guid commandId)
    {
        _controlCommandOrder.Enqueue(commandId);

        while (_controlCommandOrder.Count > ControlCommandLedgerCapacity
               && _controlCommandOrder.TryDequeue(out var evicted))
        {
            _controlCommandLedger.TryRemove(evicted, out _);
        }
    }

    /// <summary>
    /// Answers status and restart locally, then publishes a start or stop event and waits, within
    /// the command's budget, for the subscriber to complete its Dispatched task.
    /// </summary>
    private async Task<ControlDispatchOutcome> DispatchControlCommandAsync(ControlEnvelope envelope)
    {
        // A missing op becomes an empty string, so the comparisons below never see null.
        var op = envelope.Op ?? string.Empty;

        // Status queries are answered directly, without the event bus.
        if (op == "query-status")
        {
            return ControlDispatchOutcome.Applied("running");
        }

        if (op == "restart")
        {
            return ControlDispatchOutcome.Unsupported("running",
                "restart is not implemented by this agent - issue stop, then start");
        }

        // Without a bus there is no one to publish to, so the command is reported as unsupported
        // instead of being waited on.
        if (_eventBus is null)
        {
            return ControlDispatchOutcome.Unsupported("running", "this agent has no event bus to dispatch on");
        }

        var isStart = op == "start";

        // Counts subscribers for the matching event type. With none, nothing would complete
        // Dispatched, so answering at once avoids waiting out the whole budget.
        var hasDispatcher = isStart
            ? _eventBus.GetSubscriberCount<StartRequested>() > 0
            : _eventBus.GetSubscriberCount<StopRequested>() > 0;

        if (!hasDispatcher)
        {
            return ControlDispatchOutcome.Unsupported("running", "no supervisor is attached to this agent");
        }

        Task<ControlDispatchOutcome> dispatched;

        if (isStart)
        {
            // RequireIntentVersion carries the current session's versioned-intent grant, so the
            // subscriber can refuse a legacy command when the session has that grant.
            var request = new StartRequested
            {
                CommandId = envelope.CommandId,
                TunnelId = envelope.TunnelId,
                LicenseId = envelope.LicenseId,
                IssuedBy = envelope.IssuedBy,
                Reason = envelope.Reason,
                DeadlineUtc = envelope.DeadlineUtc,
                IntentVersion = envelope.IntentVersion,
                RequireIntentVersion = _versionedIntentGranted,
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
                DeadlineUtc = envelope.DeadlineUtc,
                IntentVersion = envelope.IntentVersion,
                RequireIntentVersion = _versionedIntentGranted,
            };
            _eventBus.Publish(request);
            dispatched = request.Dispatched;
        }

        ControlDispatchOutcome outcome;
        try
        {
            // WaitAsync throws TimeoutException when ControlDispatchBudget's span runs out. Only
            // the wait stops; the dispatched task itself is not cancelled.
            outcome = await dispatched.WaitAsync(ControlDispatchBudget(envelope)).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A timeout is reported as rejected, not unsupported, because a dispatcher was
            // present.
            return ControlDispatchOutcome.Rejected("running", "the dispatcher did not answer within the command budget");
        }

        // A deliberate control-plane stop IS a lifecycle transition: publish the
        // TunnelStateChanged the headless service's Stop() awaits before it tears the
        // tunnel down.
        if (!isStart && outcome.Result == "applied")
        {
            // Only an applied stop publishes the state change. A rejected or unsupported stop
            // leaves the lifecycle untouched.
            PublishControlPlaneStop(envelope);
        }

        return outcome;
    }

    private void PublishControlPlaneStop(ControlEnvelope envelope)
    {
        // OldState comes from the state machine when one is injected; otherwise it is Running.
        _eventBus?.Publish(new TunnelStateChanged
        {
            OldState = _stateMachine is null ? TunnelState.Running : _stateMachine.CurrentState,
            NewState = TunnelState.Stopped,
            Reason = envelope.Reason,
            DisconnectReason = DisconnectedReason.ControlPlaneStop,
        });
    }

    /// <summary>
    /// Validates the frame first, so an invalid frame is logged and never queued. WriteAsync then
    /// waits for space when the queue is full, instead of dropping the frame.
    /// </summary>
    internal async ValueTask EnqueueStreamFrameWithBackpressureAsync(
        TunnelFrame frame,
        CancellationToken cancellationToken)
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
            // A completed writer means the session is ending. Frames that close a stream still
            // release its local state; open and data frames are dropped.
            if (frame.Type is TunnelFrameType.CloseRequestStream or TunnelFrameType.Error
                or TunnelFrameType.StreamFailed)
            {
                CleanupStream(frame.StreamId);
            }
        }
    }

    /// <summary>
    /// The pool's receive callback path. It must not block, so a full queue drops the frame instead
    /// of waiting.
    /// </summary>
    internal void OnFrameReceivedFromPool(TunnelFrame frame)
    {
        try
        {
            FrameValidator.ValidateFrame(frame);

            // Non-blocking drop when full.
            if (!_frameQueue.Writer.TryWrite(frame))
            {
                ConsoleHelper.WriteLine($"[CLIENT] Frame queue full, dropping frame {frame.Type} stream={frame.StreamId}");
                // A dropped close, error or failure frame would never reach the loop, so its
                // stream is cleaned up here instead.
                if (frame.Type is TunnelFrameType.CloseRequestStream or TunnelFrameType.Error
                    or TunnelFrameType.StreamFailed)
                {
                    CleanupStream(frame.StreamId);
                }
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
            // Catches everything, so an exception never propagates back into the pool's receive
            // callback.
            ConsoleHelper.WriteLine("[CLIENT] Error handling frame from pool: " + ex.Message);
        }
    }

    internal void OnConnectionFailedFromPool(int connectionId, Exception ex)
    {
        ConsoleHelper.WriteLine($"[CLIENT] Connection {connectionId} failed: {ex.Message}");

        // Completing the writer lets ReadAllAsync drain the queued frames and then end normally,
        // which runs the loop's stream cleanup.
        _frameQueue.Writer.TryComplete();
        // Wraps the failure in an IOException for whoever awaits the connection's outcome.
        _connectionFailedTcs?.TrySetException(new IOException($"Connection {connectionId} failed: {ex.Message}", ex));
    }

    internal async Task ProcessFramesLoopAsync(
        IConnectionPool connectionPool,
        Guid sessionId,
        ReverseProxyService? reverseProxy,
        TcpStreamHandler tcpStreamHandler,
        CancellationToken ct)
    {
        // Frames are correlated and can interleave across streams on this connection,
        // so reads go through the managed read transport bound here.
        BindManagedReadTransport(connectionPool, sessionId);

        ConsoleHelper.WriteLine("[CLIENT ProcessLoop] Started");

        // Concurrency level 4 and initial capacity 256. The dictionary is local to this run, so a
        // new connection starts empty.
        var activeStreams = new ConcurrentDictionary<Guid, StreamState>(4, 256);
        // Published to the field so CleanupStream and the test seams use the same dictionary as
        // this loop.
        _activeStreams = activeStreams;
        _managedFrameHandler = tcpStreamHandler;

        try
        {
            // Ends when the writer is completed and the queue is drained, or throws
            // OperationCanceledException when ct is cancelled.
            await foreach (var frame in _frameQueue.Reader.ReadAllAsync(ct))
            {
                try
                {
                    // The try around each frame keeps one failing frame from stopping the loop for
                    // every other stream.
                    await HandleFrameAsync(frame, connectionPool, reverseProxy, activeStreams,
                        sessionId, tcpStreamHandler, ct);
                }
                catch (Exception ex) when (frame.Type == TunnelFrameType.GoAway)
                {
                    // GOAWAY ends the session: its typed exception reaches the reconnect loop
                    // through the connection task instead of being answered as a stream error.
                    _frameQueue.Writer.TryComplete();
                    _connectionFailedTcs?.TrySetException(ex);
                }
                catch (Exception ex)
                {
                    ConsoleHelper.WriteLine($"[CLIENT ProcessLoop] Error handling frame {frame.Type}: {ex.Message}");
                    try
                    {
                        // Tells the server that this stream failed. Send errors are ignored
                        // because the connection may already be gone.
                        var errorFrame = TunnelFrameFactory.CreateErrorFrame(
                            frame.SessionId, frame.StreamId,
                            StreamErrorCode.InternalError, $"Error handling {frame.Type}: {ex.Message}");
                        await connectionPool.SendFrameAsync(frame.StreamId, errorFrame, ct);
                    }
                    catch { }
                    // Local state is released even when the error frame could not be sent.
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
            ConsoleHelper.WriteLine($"[CLIENT ProcessLoop] Cleaning up {activeStreams.Count} HTTP + {_webSocketStreams.Count} WS streams");
            // Clean up every HTTP and WebSocket stream still open on this connection.
            foreach (var streamId in activeStreams.Keys.Concat(_webSocketStreams.Keys).Distinct().ToList())
            {
                CleanupStream(streamId);
            }
            // Clears whatever entries are left after cleanup.
            activeStreams.Clear();
            ConsoleHelper.WriteLine("[CLIENT ProcessLoop] Stopped");
        }
    }

    internal async Task HandleFrameAsync(
        TunnelFrame frame,
        IConnectionPool connectionPool,
        ReverseProxyService? reverseProxy,
        ConcurrentDictionary<Guid, StreamState> activeStreams,
        Guid sessionId,
        TcpStreamHandler tcpStreamHandler,
        CancellationToken ct)
    {
        // Reassigned on every call, so a direct caller's dictionary and handler become the shared
        // state that the other handlers and CleanupStream use.
        _activeStreams = activeStreams;
        _managedFrameHandler = tcpStreamHandler;
        switch (frame.Type)
        {
            case TunnelFrameType.Error:
                await HandleErrorFrameAsync(frame, activeStreams);
                break;

            case TunnelFrameType.StreamFailed:
                // A stream-failed frame takes the same path as a cancellation.
                await HandleCancelFrameAsync(frame, activeStreams);
                break;

            case TunnelFrameType.GoAway:
                await HandleGoAwayFrameAsync(frame);
                break;

            case TunnelFrameType.OpenRequestStream:
                await HandleOpenRequestStreamFrameAsync(frame, connectionPool, reverseProxy, activeStreams, sessionId, tcpStreamHandler, ct);
                break;

            case TunnelFrameType.DataRequestStream:
                await HandleDataRequestStreamFrameAsync(frame, connectionPool, activeStreams, sessionId, tcpStreamHandler, ct);
                break;

            case TunnelFrameType.CloseRequestStream:
                {
                    // Wraps the close handling in a BackendTask. WriteAsync still waits here if
                    // the 5000-slot backend queue is full.
                    var closeTask = new BackendTask(
                        async () => await HandleCloseRequestStreamFrameAsync(frame, connectionPool, reverseProxy, activeStreams, sessionId, tcpStreamHandler, ct));
                    // Running this inline would park the supervisor and stall every frame in
                    // the queue behind it. Enqueue it to the backend workers instead.
                    await _backendQueue.Writer.WriteAsync(closeTask, ct);
                    break;
                }

            case TunnelFrameType.Pong:
                // Heartbeat response from ProxyEntry
                ConsoleHelper.WriteLine("[CLIENT] Heartbeat PONG received from ProxyEntry");
                _metrics.RecordPongReceived();
                // The agent's keepalive to the cloud IS real connect traffic -
                // a provisioned-but-idle agent must not be tombstoned by the watchdog.
                _autoTunnelSlot?.TouchServing();
                break;

            case TunnelFrameType.TransferPermit:
                // Runs synchronously, so transfer permits take effect in queue order before later
                // frames are handled.
                HandleWindowUpdateFrame(frame, activeStreams);
                break;

            // ReconnectRequest: request reconnection (used for stream self-healing)
            case TunnelFrameType.ReconnectRequest:
                HandleReconnectRequestFrame();
                break;

            // ControlPlane: a correlated control message from the server.
            case TunnelFrameType.ControlPlane:
                await HandleControlCommandFrameAsync(frame, connectionPool, sessionId, ct);
                break;

            default:
                // Unknown types are logged and skipped; they do not end the loop.
                ConsoleHelper.WriteLine($"[CLIENT] Unexpected frame type: {frame.Type}");
                break;
        }
    }

    private void HandleReconnectRequestFrame()
    {
        // Server requested reconnection: close the frame queue and fail the
        // connection so the session ends and reconnects.
        try
        {
            // Complete throws InvalidOperationException when the writer is already completed, for
            // example after a pool failure. Catching it makes a second request harmless.
            _frameQueue.Writer.Complete(null);
        }
        catch (InvalidOperationException)
        {
        }

        // Faulting the connection task ends the session so that a reconnect follows.
        _connectionFailedTcs?.TrySetException(new IOException("Connection lost"));
    }

    /// <summary>
    /// Checks that a control command targets this agent's tunnel and, when one is
    /// bound, its licence. On a mismatch <paramref name="reason"/> names the field.
    /// </summary>
    internal bool IsInControlScope(ControlEnvelope envelope, out string reason)
    {
        // Uses EffectiveTunnelId, so a pinned or stored id can scope commands before registration
        // completes. A null or empty id rejects every command.
        if (EffectiveTunnelId is not { } boundTunnel || boundTunnel == Guid.Empty)
        {
            reason = "out-of-scope: this agent has no tunnel identity yet";
            return false;
        }
        // The tunnel must match exactly. A command with an empty TunnelId never matches here,
        // because the bound id is known to be non-empty.
        if (envelope.TunnelId != boundTunnel)
        {
            reason = "out-of-scope: the command names a different tunnel";
            return false;
        }
        // The licence is checked only when one is bound and non-empty. With no bound licence, any
        // LicenseId passes.
        if (_licenseId is { } boundLicense && boundLicense != Guid.Empty && envelope.LicenseId != boundLicense)
        {
            reason = "out-of-scope: the command names a different licence";
            return false;
        }
        reason = string.Empty;
        return true;
    }
}
