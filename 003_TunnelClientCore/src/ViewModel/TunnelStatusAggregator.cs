/*
 * Turns tunnel events from the event bus into one status view for a GUI. Start subscribes a
 * handler per event type, and each handler updates counters, bounded history lists and live
 * request and stream rows under a single lock. GetSnapshot takes the same lock, first drops metric
 * entries older than one minute, then copies everything, plus fixed settings from the options,
 * into a TunnelStatusSnapshot. Stop disposes the subscriptions but keeps the gathered data.
 */
using System.Collections.Concurrent;

using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.StateMachine;

namespace Tunnel.ClientCore.ViewModel;

/// <summary>
/// Aggregates tunnel status from events for GUI consumption.
/// Maintains rolling window of metrics and recent request/stream history.
/// </summary>
public sealed class TunnelStatusAggregator : ITunnelStatusAggregator
{
    private readonly ITunnelStateMachine _stateMachine;
    private readonly IEventBus _eventBus;
    private readonly TunnelClientOptions _options;
    private IDisposable? _stateChangedSubscription;
    private IDisposable? _endpointAssignedSubscription;
    private IDisposable? _requestCompletedSubscription;
    private IDisposable? _tcpStreamCompletedSubscription;
    private IDisposable? _logMessageSubscription;
    private IDisposable? _requestStartedSubscription;
    private IDisposable? _requestOutcomeSubscription;
    private IDisposable? _tcpStreamStartedSubscription;
    private IDisposable? _serverContactSubscription;

    /// <summary>
    /// Set only by OnStateChanged; the other fields below are written by their matching event
    /// handlers and read by GetSnapshot under _lock.
    /// </summary>
    private TunnelState _currentState;
    private string? _publicUrl;
    private string? _privateSshAccessFile;
    private Guid? _sessionId;
    /// <summary>
    /// Set on the first Connected after a Disconnected or Stopped state and kept through later
    /// Connected transitions, so uptime runs across reconnects that never reach those two states.
    /// </summary>
    private DateTimeOffset? _connectedAt;
    /// <summary>
    /// Counts HTTP and TCP completions together; a finished TCP stream adds one just like an HTTP
    /// request.
    /// </summary>
    private int _totalRequests;
    private long _bytesSent;
    private long _bytesReceived;
    private int _activeConnections;
    private string? _lastError;
    private DateTimeOffset? _lastErrorAt;
    private DisconnectedReason? _lastDisconnectReason;
    private DateTimeOffset? _lastServerContactUtc;
    private TimeSpan? _serverContactSilenceThreshold;

    /// <summary>
    /// Guards every field here; each handler and GetSnapshot take it for their whole body.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Completed HTTP and TCP events in arrival order, trimmed to the last minute by
    /// CleanupOldRequests; feeds the per-minute count and average duration.
    /// </summary>
    private readonly ConcurrentQueue<TunnelEvent> _recentRequests = new();
    private readonly TimeSpan _metricsWindow = TimeSpan.FromMinutes(1);
    private const int MaxRecentRequestsForDisplay = 15;
    private const int MaxRecentStreamsForDisplay = 15;
    /// <summary>
    /// Newest completions are appended at the end and the oldest is dropped once the count passes
    /// 15.
    /// </summary>
    private readonly LinkedList<HttpRequestCompletedMeta> _last15Requests = new();
    private readonly LinkedList<TcpStreamCompletedMeta> _last15Streams = new();
    private readonly LinkedList<LogMessageReceived> _recentLogs = new();
    private const int MaxRecentLogsForDisplay = 20;

    /// <summary>
    /// Insertion order of request ids; _liveRows holds the row data, so snapshots list rows in
    /// first-seen order even when a row is later replaced.
    /// </summary>
    private readonly LinkedList<Guid> _liveOrder = new();
    private readonly Dictionary<Guid, LiveRequestRow> _liveRows = new();
    private const int MaxLiveRequests = 100;

    /// <summary>
    /// Same order-plus-dictionary pairing as the request rows, keyed by stream id and capped at
    /// 100.
    /// </summary>
    private readonly LinkedList<Guid> _liveStreamOrder = new();
    private readonly Dictionary<Guid, LiveStreamRow> _liveStreamRows = new();
    private const int MaxLiveStreams = 100;

    /// <summary>
    /// Initializes a new instance of the <see cref="TunnelStatusAggregator"/> class.
    /// </summary>
    /// <param name="stateMachine">The tunnel state machine.</param>
    /// <param name="eventBus">The event bus.</param>
    /// <param name="options">The tunnel client configuration.</param>
    public TunnelStatusAggregator(ITunnelStateMachine stateMachine, IEventBus eventBus, TunnelClientOptions options)
    {
        _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Subscribes to tunnel events and starts aggregating.
    /// </summary>
    public void Start()
    {
        // Taking the lock makes the already-started check and the nine subscriptions one step, so
        // two concurrent calls cannot both subscribe.
        lock (_lock)
        {
            // A non-null state subscription means Start already ran without a Stop, so a second
            // call does nothing.
            if (_stateChangedSubscription != null)
            {
                return;
            }

            _stateChangedSubscription = _eventBus.Subscribe<TunnelStateChanged>(OnStateChanged);
            _endpointAssignedSubscription = _eventBus.Subscribe<PublicEndpointAssigned>(OnEndpointAssigned);
            _requestCompletedSubscription = _eventBus.Subscribe<HttpRequestCompletedMeta>(OnRequestCompleted);
            _tcpStreamCompletedSubscription = _eventBus.Subscribe<TcpStreamCompletedMeta>(OnTcpStreamCompleted);
            _logMessageSubscription = _eventBus.Subscribe<LogMessageReceived>(OnLogMessage);
            _requestStartedSubscription = _eventBus.Subscribe<HttpRequestStarted>(OnRequestStarted);
            _requestOutcomeSubscription = _eventBus.Subscribe<HttpRequestOutcomeReported>(OnRequestOutcome);
            _tcpStreamStartedSubscription = _eventBus.Subscribe<TcpStreamStarted>(OnTcpStreamStarted);
            _serverContactSubscription = _eventBus.Subscribe<ServerContactObserved>(OnServerContact);
        }
    }

    /// <summary>
    /// Unsubscribes from tunnel events and stops aggregating.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            // Each subscription is disposed and then set to null so that a later Start passes its
            // guard and subscribes again. Counters, history and live rows are not cleared.
            _stateChangedSubscription?.Dispose();
            _endpointAssignedSubscription?.Dispose();
            _requestCompletedSubscription?.Dispose();
            _tcpStreamCompletedSubscription?.Dispose();
            _logMessageSubscription?.Dispose();
            _requestStartedSubscription?.Dispose();
            _requestOutcomeSubscription?.Dispose();
            _tcpStreamStartedSubscription?.Dispose();
            _serverContactSubscription?.Dispose();
            _requestStartedSubscription = null;
            _requestOutcomeSubscription = null;
            _tcpStreamStartedSubscription = null;
            _serverContactSubscription = null;
            _stateChangedSubscription = null;
            _endpointAssignedSubscription = null;
            _requestCompletedSubscription = null;
            _tcpStreamCompletedSubscription = null;
            _logMessageSubscription = null;
        }
    }

    /// <summary>
    /// Gets the current status snapshot.
    /// </summary>
    /// <returns>The current status snapshot.</returns>
    public TunnelStatusSnapshot GetSnapshot()
    {
        lock (_lock)
        {
            // Trims before counting so RequestsLastMinute reflects the time of this call, even if
            // no event arrived recently.
            CleanupOldRequests();

            var uptime = _connectedAt.HasValue
                ? DateTimeOffset.UtcNow - _connectedAt.Value
                : (TimeSpan?)null;

            // Both HTTP and TCP completions are counted, so five HTTP requests and two finished
            // streams in the last minute give 7.
            var requestsInWindow = _recentRequests.ToList();
            var requestsLastMinute = requestsInWindow.Count;
            var avgResponseTime = requestsInWindow
                .Select(e => e switch
                {
                    HttpRequestCompletedMeta http => (long?)http.DurationMs,
                    TcpStreamCompletedMeta tcp => (long?)tcp.DurationMs,
                    _ => null
                })
                .Where(d => d.HasValue)
                .Select(d => d!.Value)
                .ToList();
            // The average is cut to an int, so durations 100 and 251 ms average 175.5 and report
            // 175; with no entries it is null rather than zero.
            var avgResponseTimeMs = avgResponseTime.Count > 0
                ? (int?)avgResponseTime.Average()
                : null;

            // The list is already in arrival order; sorting by Timestamp descending puts the
            // newest first even if events arrived out of order.
            var recentRequests = _last15Requests
                .OrderByDescending(r => r.Timestamp)
                .ToList();

            var recentStreams = _last15Streams
                .OrderByDescending(s => s.Timestamp)
                .ToList();

            var recentLogs = _recentLogs.ToList();
            // Rows come out in first-seen order; an id without a row in the dictionary is skipped
            // rather than throwing.
            var liveRequests = _liveOrder
                .Where(id => _liveRows.ContainsKey(id))
                .Select(id => _liveRows[id])
                .ToList();
            var liveStreams = _liveStreamOrder
                .Where(id => _liveStreamRows.ContainsKey(id))
                .Select(id => _liveStreamRows[id])
                .ToList();

            // Backend, server, protocol, pool size and circuit breaker fields come straight from
            // options; CircuitBreakerState is always null here.
            return new TunnelStatusSnapshot
            {
                State = _currentState,
                PublicUrl = _publicUrl,
                PrivateSshAccessFile = _privateSshAccessFile,
                SessionId = _sessionId,
                ConnectedAt = _connectedAt,
                Uptime = uptime,
                TotalRequests = _totalRequests,
                RequestsLastMinute = requestsLastMinute,
                AvgResponseTimeMs = avgResponseTimeMs,
                BytesSent = _bytesSent,
                BytesReceived = _bytesReceived,
                BackendAddress = $"{_options.BackendHost}:{_options.BackendPort}",
                TunnelServerAddress = $"{_options.TunnelServerHost}:{_options.TunnelServerPort}",
                Protocol = _options.Protocol,
                PoolSize = _options.PoolSize,
                ActiveConnections = _activeConnections,
                CircuitBreakerEnabled = _options.EnableCircuitBreaker,
                CircuitBreakerState = null,
                LastError = _lastError,
                LastErrorAt = _lastErrorAt,
                LastDisconnectReason = _lastDisconnectReason,
                LastServerContactUtc = _lastServerContactUtc,
                ServerContactSilenceThreshold = _serverContactSilenceThreshold,
                RecentRequests = recentRequests,
                RecentStreams = recentStreams,
                RecentLogs = recentLogs,
                LiveRequests = liveRequests,
                LiveStreams = liveStreams,
            };
        }
    }

    private Task OnStateChanged(TunnelStateChanged e)
    {
        lock (_lock)
        {
            _currentState = e.NewState;

            // Only the first Connected sets the time; going Connected, Reconnecting, Connected
            // keeps the original value.
            if (e.NewState == TunnelState.Connected && _connectedAt == null)
            {
                _connectedAt = DateTimeOffset.UtcNow;
            }

            // Leaving for Disconnected or Stopped resets uptime, connection count and server
            // contact data, so the next Connected starts fresh.
            if (e.NewState == TunnelState.Disconnected || e.NewState == TunnelState.Stopped)
            {
                _connectedAt = null;
                _activeConnections = 0;
                _lastServerContactUtc = null;
                _serverContactSilenceThreshold = null;
            }

            // LastError is only taken from Disconnected transitions that carry a reason; other
            // states leave the previous error in place.
            if (e.NewState == TunnelState.Disconnected && !string.IsNullOrEmpty(e.Reason))
            {
                _lastError = e.Reason;
                _lastErrorAt = DateTimeOffset.UtcNow;
            }

            // Matches Disconnected, Stopping, Connecting and Reconnecting; on any of these a
            // missing reason is stored as Unknown, while Connected and Stopped keep the prior
            // value.
            if (e.NewState is TunnelState.Disconnected or
                TunnelState.Stopping or
                TunnelState.Connecting or
                TunnelState.Reconnecting ||
                (e.NewState == TunnelState.Reconnecting &&
                 e.DisconnectReason == DisconnectedReason.ControlPlaneStop))
            {
                _lastDisconnectReason = e.DisconnectReason ?? DisconnectedReason.Unknown;
            }
        }

        return Task.CompletedTask;
    }

    private Task OnEndpointAssigned(PublicEndpointAssigned e)
    {
        lock (_lock)
        {
            // Copied even when null, so each assignment replaces the previous access file and
            // session id.
            _privateSshAccessFile = e.PrivateSshAccessFile;
            // A full public URL wins; otherwise host and port form one, such as host h with port
            // 5000 giving "h:5000". With neither, the previous URL is kept.
            if (!string.IsNullOrEmpty(e.PublicUrl))
            {
                _publicUrl = e.PublicUrl;
                // Published while _lock is held; the lock is reentrant for the same thread, so if
                // delivery to OnLogMessage happens synchronously on this thread it takes the lock
                // again without blocking.
                _eventBus.Publish(new Events.LogMessageReceived
                {
                    Level = "DEBUG",
                    Message = $"PublicUrl assigned: {_publicUrl} (from PublicEndpointAssigned.PublicUrl)"
                });
            }
            else if (!string.IsNullOrEmpty(e.PublicTcpHost) && e.PublicTcpPort.HasValue)
            {
                _publicUrl = $"{e.PublicTcpHost}:{e.PublicTcpPort.Value}";
                _eventBus.Publish(new Events.LogMessageReceived
                {
                    Level = "DEBUG",
                    Message = $"PublicUrl constructed: {_publicUrl} (from TcpHost={e.PublicTcpHost}, TcpPort={e.PublicTcpPort})"
                });
            }
            else
            {
                _eventBus.Publish(new Events.LogMessageReceived
                {
                    Level = "DEBUG",
                    Message = $"PublicUrl NOT set - event has no data (PublicUrl={e.PublicUrl}, TcpHost={e.PublicTcpHost}, TcpPort={e.PublicTcpPort})"
                });
            }
            _sessionId = e.SessionId;
        }

        return Task.CompletedTask;
    }

    private Task OnServerContact(ServerContactObserved e)
    {
        lock (_lock)
        {
            // Keeps the latest contact time, so an older report that arrives late cannot move it
            // backwards.
            if (_lastServerContactUtc is null || e.LastContactUtc > _lastServerContactUtc)
            {
                _lastServerContactUtc = e.LastContactUtc;
            }

            // The threshold is always replaced, including by an older report.
            _serverContactSilenceThreshold = e.SilenceThreshold;
        }

        return Task.CompletedTask;
    }

    private Task OnLogMessage(LogMessageReceived e)
    {
        lock (_lock)
        {
            // Keeps the newest 20 logs; adding the 21st removes the oldest.
            _recentLogs.AddLast(e);

            if (_recentLogs.Count > MaxRecentLogsForDisplay)
            {
                _recentLogs.RemoveFirst();
            }
        }

        return Task.CompletedTask;
    }

    private Task OnRequestCompleted(Events.HttpRequestCompletedMeta e)
    {
        lock (_lock)
        {
            // Totals grow for the whole aggregator lifetime and are never reset by state changes
            // or Stop.
            _totalRequests++;
            _bytesSent += e.BytesOut;
            _bytesReceived += e.BytesIn;

            // The same event goes into both the one-minute metric queue and the fifteen-entry
            // display list, which trim independently.
            _recentRequests.Enqueue(e);

            _last15Requests.AddLast(e);
            if (_last15Requests.Count > MaxRecentRequestsForDisplay)
            {
                _last15Requests.RemoveFirst();
            }

            CleanupOldRequests();
        }

        return Task.CompletedTask;
    }

    private Task OnRequestStarted(HttpRequestStarted e)
    {
        lock (_lock)
        {
            // A repeated start for the same id keeps its original position in the order list but
            // replaces the row contents.
            if (!_liveRows.ContainsKey(e.RequestId))
            {
                _liveOrder.AddLast(e.RequestId);
            }

            _liveRows[e.RequestId] = new LiveRequestRow
            {
                RequestId = e.RequestId,
                StartedAt = e.Timestamp,
                Method = e.Method,
                Path = e.Path,
                IsPending = true,
            };

            // When more than 100 ids exist, the oldest inserted are evicted, whether they are
            // pending or finished.
            while (_liveOrder.Count > MaxLiveRequests)
            {
                var removeId = _liveOrder.First!.Value;
                _liveOrder.RemoveFirst();
                _liveRows.Remove(removeId);
            }
        }

        return Task.CompletedTask;
    }

    private Task OnRequestOutcome(HttpRequestOutcomeReported e)
    {
        lock (_lock)
        {
            // An outcome with no earlier start still gets a row, added at the end of the order
            // list.
            if (!_liveRows.ContainsKey(e.RequestId))
            {
                _liveOrder.AddLast(e.RequestId);
            }

            // The row is replaced whole, so the start time is derived here: a timestamp of 10.0 s
            // with 1.5 s elapsed gives a start of 8.5 s.
            _liveRows[e.RequestId] = new LiveRequestRow
            {
                RequestId = e.RequestId,
                StartedAt = e.Timestamp - e.Elapsed,
                Method = e.Method,
                Path = e.Path,
                IsPending = false,
                Category = e.Category,
                StatusText = e.StatusText,
                FinalElapsed = e.Elapsed,
                StatusCode = e.StatusCode,
                BytesOut = e.BytesOut,
            };

            while (_liveOrder.Count > MaxLiveRequests)
            {
                var removeId = _liveOrder.First!.Value;
                _liveOrder.RemoveFirst();
                _liveRows.Remove(removeId);
            }
        }

        return Task.CompletedTask;
    }

    private Task OnTcpStreamCompleted(Events.TcpStreamCompletedMeta e)
    {
        lock (_lock)
        {
            // A finished stream counts toward the same request total and byte totals as HTTP
            // traffic.
            _totalRequests++;
            _bytesSent += e.BytesOut;
            _bytesReceived += e.BytesIn;

            _recentRequests.Enqueue(e);

            _last15Streams.AddLast(e);
            if (_last15Streams.Count > MaxRecentStreamsForDisplay)
            {
                _last15Streams.RemoveFirst();
            }

            // The earlier start row supplies the start time and backend label; without one the
            // start is worked back from duration, so a timestamp of 10 s with a 4000 ms duration
            // gives 6 s, and the label stays null.
            var startedAt = _liveStreamRows.TryGetValue(e.StreamId, out var prior)
                ? prior.StartedAt
                : e.Timestamp - TimeSpan.FromMilliseconds(e.DurationMs);

            // Checked before the row is written so a stream seen at start keeps its position,
            // while one first seen here goes to the end.
            if (!_liveStreamRows.ContainsKey(e.StreamId))
            {
                _liveStreamOrder.AddLast(e.StreamId);
            }

            _liveStreamRows[e.StreamId] = new LiveStreamRow
            {
                StreamId = e.StreamId,
                StartedAt = startedAt,
                BackendLabel = prior?.BackendLabel,
                IsActive = false,
                DurationMs = e.DurationMs,
                BytesIn = e.BytesIn,
                BytesOut = e.BytesOut,
            };

            // Eviction drops the oldest inserted stream ids beyond 100, finished or still active.
            while (_liveStreamOrder.Count > MaxLiveStreams)
            {
                var removeId = _liveStreamOrder.First!.Value;
                _liveStreamOrder.RemoveFirst();
                _liveStreamRows.Remove(removeId);
            }

            CleanupOldRequests();
        }

        return Task.CompletedTask;
    }

    private Task OnTcpStreamStarted(TcpStreamStarted e)
    {
        lock (_lock)
        {
            // A repeated start for an id replaces the whole row, dropping any completed figures
            // and marking it active again.
            if (!_liveStreamRows.ContainsKey(e.StreamId))
            {
                _liveStreamOrder.AddLast(e.StreamId);
            }

            _liveStreamRows[e.StreamId] = new LiveStreamRow
            {
                StreamId = e.StreamId,
                StartedAt = e.Timestamp,
                BackendLabel = $"{e.BackendHost}:{e.BackendPort}",
                IsActive = true,
            };

            while (_liveStreamOrder.Count > MaxLiveStreams)
            {
                var removeId = _liveStreamOrder.First!.Value;
                _liveStreamOrder.RemoveFirst();
                _liveStreamRows.Remove(removeId);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Must be called with _lock held, as every caller does. Removes from the front only while the
    /// oldest entry is older than one minute, so it relies on arrival order matching timestamp
    /// order: an older entry queued behind a newer one stays until the newer one expires.
    /// </summary>
    private void CleanupOldRequests()
    {
        var cutoff = DateTimeOffset.UtcNow - _metricsWindow;

        while (_recentRequests.TryPeek(out var oldest))
        {
            if (oldest.Timestamp >= cutoff)
            {
                break;
            }

            _recentRequests.TryDequeue(out _);
        }
    }
}
