using Microsoft.Extensions.Logging;
using Tunnel.ClientCore.Limits;

namespace Tunnel.ClientCore.Telemetry;

/// <summary>
/// Session counters of a tunnel client. Active streams are read from the shared
/// <see cref="LimitEnforcer"/>, so a snapshot matches what the enforcer allows.
/// </summary>
public sealed class TunnelMetrics(ILogger? logger, LimitEnforcer limitEnforcer)
{
    /// <summary>Silence after the last pong beyond which the session counts as unhealthy.</summary>
    private static readonly TimeSpan PongStaleAfter = TimeSpan.FromMinutes(2);

    private Guid? _sessionId;
    private DateTimeOffset _sessionStartedAt = DateTimeOffset.UtcNow;
    private long _lastPongTicks;
    private long _streamsCreated;
    private long _streamsClosed;
    private long _streamsCompleted;
    private long _streamsCancelled;
    private long _streamsFailed;
    private long _framesReceived;
    private long _bytesReceived;
    private volatile string? _lastError;

    public void InitializeSession(Guid sessionId)
    {
        _sessionId = sessionId;
        _sessionStartedAt = DateTimeOffset.UtcNow;
        Interlocked.Exchange(ref _lastPongTicks, 0);
        logger?.LogInformation("Metrics initialized for session {SessionId}", sessionId);
    }

    public void RecordPongReceived() => Interlocked.Exchange(ref _lastPongTicks, DateTimeOffset.UtcNow.UtcTicks);

    public void RecordStreamCreated() => Interlocked.Increment(ref _streamsCreated);

    public void RecordStreamClosed() => Interlocked.Increment(ref _streamsClosed);

    public void RecordStreamCompleted() => Interlocked.Increment(ref _streamsCompleted);

    public void RecordStreamCancelled() => Interlocked.Increment(ref _streamsCancelled);

    public void RecordStreamFailed(string? error)
    {
        Interlocked.Increment(ref _streamsFailed);
        if (error is not null)
        {
            _lastError = error;
        }
    }

    public void RecordFrameReceived(int bytes)
    {
        Interlocked.Increment(ref _framesReceived);
        Interlocked.Add(ref _bytesReceived, bytes);
    }

    public TunnelMetricsSnapshot GetSnapshot()
    {
        var lastPong = Interlocked.Read(ref _lastPongTicks);
        return new TunnelMetricsSnapshot
        {
            SessionId = _sessionId,
            Uptime = _sessionId is null ? TimeSpan.Zero : DateTimeOffset.UtcNow - _sessionStartedAt,
            ActiveStreams = limitEnforcer.GetStatistics().ActiveStreams,
            StreamsCreated = Interlocked.Read(ref _streamsCreated),
            StreamsClosed = Interlocked.Read(ref _streamsClosed),
            StreamsCompleted = Interlocked.Read(ref _streamsCompleted),
            StreamsCancelled = Interlocked.Read(ref _streamsCancelled),
            StreamsFailed = Interlocked.Read(ref _streamsFailed),
            FramesReceived = Interlocked.Read(ref _framesReceived),
            BytesReceived = Interlocked.Read(ref _bytesReceived),
            LastPongAt = lastPong == 0 ? null : new DateTimeOffset(lastPong, TimeSpan.Zero),
            LastError = _lastError
        };
    }

    /// <summary>
    /// Unhealthy without a session, when pongs have stopped, or when most finished streams failed.
    /// </summary>
    public HealthStatus GetHealthStatus()
    {
        var snapshot = GetSnapshot();
        var issues = new List<string>();
        if (snapshot.SessionId is null)
        {
            issues.Add("no session");
        }

        if (snapshot.LastPongAt is { } lastPong && DateTimeOffset.UtcNow - lastPong > PongStaleAfter)
        {
            issues.Add($"no pong for {(DateTimeOffset.UtcNow - lastPong).TotalSeconds:F0}s");
        }

        var finished = snapshot.StreamsCompleted + snapshot.StreamsFailed;
        if (finished > 0 && snapshot.StreamsFailed * 2 > finished)
        {
            issues.Add($"{snapshot.StreamsFailed} of {finished} streams failed (last: {snapshot.LastError ?? "unknown"})");
        }

        return new HealthStatus(issues.Count == 0, issues);
    }
}
