using System.Collections.Concurrent;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Inspection;

namespace Tunnel.ClientApp.Inspection;

/// <summary>
/// Subscribes to the client event bus and records one sanitized summary per
/// completed request into the local history store. The subscriber here only
/// builds a record and enqueues it; disk I/O runs on a periodic background flush.
/// </summary>
internal sealed class InspectorHistoryRecorder : IDisposable
{
    public const int DefaultMaxQueuedRecords = 5000;

    private static readonly TimeSpan FlushInterval = TimeSpan.FromSeconds(1);

    private readonly InspectorHistoryStore _store;
    private readonly IDisposable _subscription;
    private readonly Timer _flushTimer;
    private readonly ConcurrentQueue<InspectorHistoryRecord> _pending = new();
    private readonly bool _keepQueryString;
    private readonly int _maxQueuedRecords;
    private readonly Func<string> _tunnelIdentifier;
    private int _queuedCount;
    private long _unreportedQueueDrops;
    private bool _disposed;

    private InspectorHistoryRecorder(
        IEventBus eventBus,
        InspectorHistoryStore store,
        bool keepQueryString,
        Func<string> tunnelIdentifier,
        int maxQueuedRecords)
    {
        _store = store;
        _maxQueuedRecords = maxQueuedRecords;
        _keepQueryString = keepQueryString;
        _tunnelIdentifier = tunnelIdentifier;
        _subscription = eventBus.Subscribe<HttpRequestCompletedMeta>(OnRequestCompleted);
        _flushTimer = new Timer(_ => Flush(), null, FlushInterval, FlushInterval);
    }

    /// <summary>Creates a recorder unless inspection is off.</summary>
    public static InspectorHistoryRecorder? TryCreate(
        IEventBus eventBus,
        InspectLevel inspectLevel,
        Func<string> tunnelIdentifier,
        InspectorHistoryStore? store = null,
        int maxQueuedRecords = DefaultMaxQueuedRecords)
    {
        ArgumentNullException.ThrowIfNull(eventBus);
        ArgumentNullException.ThrowIfNull(tunnelIdentifier);

        if (inspectLevel == InspectLevel.Off)
        {
            return null;
        }

        return new(
            eventBus,
            store ?? new InspectorHistoryStore(),
            keepQueryString: inspectLevel >= InspectLevel.Headers,
            tunnelIdentifier,
            maxQueuedRecords);
    }

    public string FilePath => _store.FilePath;

    internal int QueuedCount => Volatile.Read(ref _queuedCount);

    internal long UnreportedQueueDrops => Interlocked.Read(ref _unreportedQueueDrops);

    private Task OnRequestCompleted(HttpRequestCompletedMeta completed)
    {
        if (_disposed)
        {
            return Task.CompletedTask;
        }

        // Bounded queue: drop the OLDEST pending record once over budget so the
        // feed keeps the newest request.
        while (Volatile.Read(ref _queuedCount) >= _maxQueuedRecords
               && _pending.TryDequeue(out _))
        {
            Interlocked.Decrement(ref _queuedCount);
            Interlocked.Increment(ref _unreportedQueueDrops);
        }

        _pending.Enqueue(new InspectorHistoryRecord
        {
            TimestampUtc = completed.Timestamp.UtcDateTime,
            TunnelIdentifier = SafeTunnelIdentifier(),
            Method = completed.Method,
            PathAndQuery = _keepQueryString ? completed.Path : StripQueryString(completed.Path),
            StatusCode = completed.StatusCode,
            DurationMs = completed.DurationMs,
            BytesIn = completed.BytesIn,
            BytesOut = completed.BytesOut
        });

        Interlocked.Increment(ref _queuedCount);
        return Task.CompletedTask;
    }

    internal static string StripQueryString(string path)
    {
        var queryIndex = path.IndexOf('?');
        return queryIndex >= 0 ? path[..queryIndex] : path;
    }

    private string SafeTunnelIdentifier()
    {
        try
        {
            return _tunnelIdentifier() ?? string.Empty;
        }
        catch (Exception)
        {
            // Identity lookup must never break the event bus or the tunnel.
            return string.Empty;
        }
    }

    /// <summary>Writes all queued records to the history file.</summary>
    public void Flush()
    {
        var batch = new List<InspectorHistoryRecord>();
        while (_pending.TryDequeue(out var record))
        {
            Interlocked.Decrement(ref _queuedCount);
            batch.Add(record);
        }

        if (batch.Count > 0)
        {
            _store.Append(batch);
        }

        var drops = Interlocked.Exchange(ref _unreportedQueueDrops, 0);
        if (drops > 0 && !_store.Counters.Add(drops, 0))
        {
            // Counter persistence failed; carry the deltas to the next attempt
            // rather than silently losing accountability for the drops.
            Interlocked.Add(ref _unreportedQueueDrops, drops);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _subscription.Dispose();
        _flushTimer.Dispose();
        Flush();
        _store.Trim(2000);
    }
}
