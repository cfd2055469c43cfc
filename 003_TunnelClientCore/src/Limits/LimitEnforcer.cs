namespace Tunnel.ClientCore.Limits;

/// <summary>
/// Counts stream slots and frame sizes against the session's <see cref="SessionLimits"/>.
/// A stream holds a slot from the first allowed <see cref="CanCreateStream"/> until
/// <see cref="RecordStreamClosed"/>; checks only answer, the caller applies
/// <see cref="SessionLimits.ViolationAction"/>.
/// </summary>
public sealed class LimitEnforcer(SessionLimits limits)
{
    private readonly object _lock = new();
    private readonly Dictionary<Guid, long> _streamBytes = new();
    private long _totalFrames;
    private long _totalBytes;
    private long _rejections;

    public SessionLimits Limits { get; } = limits;

    /// <summary>
    /// Takes a slot for the stream unless all slots are held. A stream that already holds one
    /// is allowed again without taking another.
    /// </summary>
    public LimitCheckResult CanCreateStream(Guid streamId)
    {
        lock (_lock)
        {
            if (_streamBytes.ContainsKey(streamId))
            {
                return LimitCheckResult.Allowed;
            }

            if (_streamBytes.Count >= Limits.MaxConcurrentStreams)
            {
                Interlocked.Increment(ref _rejections);
                return LimitCheckResult.Denied(
                    LimitType.ConcurrentStreams,
                    $"{_streamBytes.Count} of {Limits.MaxConcurrentStreams} concurrent streams in use");
            }

            _streamBytes[streamId] = 0;
            return LimitCheckResult.Allowed;
        }
    }

    /// <summary>Refuses a frame larger than <see cref="SessionLimits.MaxFrameSizeBytes"/>.</summary>
    public LimitCheckResult CanSendFrame(Guid streamId, int frameSize)
    {
        if (frameSize <= Limits.MaxFrameSizeBytes)
        {
            return LimitCheckResult.Allowed;
        }

        Interlocked.Increment(ref _rejections);
        return LimitCheckResult.Denied(
            LimitType.FrameSize,
            $"frame of {frameSize} bytes on stream {streamId} exceeds {Limits.MaxFrameSizeBytes} bytes");
    }

    public void RecordFrameSent(Guid streamId, int frameSize)
    {
        lock (_lock)
        {
            _totalFrames++;
            _totalBytes += frameSize;
            if (_streamBytes.TryGetValue(streamId, out var bytes))
            {
                _streamBytes[streamId] = bytes + frameSize;
            }
        }
    }

    /// <summary>Frees the stream's slot; a stream without one is ignored.</summary>
    public void RecordStreamClosed(Guid streamId)
    {
        lock (_lock)
        {
            _streamBytes.Remove(streamId);
        }
    }

    public bool HasStreamSlot(Guid streamId)
    {
        lock (_lock)
        {
            return _streamBytes.ContainsKey(streamId);
        }
    }

    public (int ActiveStreams, long TotalFrames, long TotalBytes, long Rejections) GetStatistics()
    {
        lock (_lock)
        {
            return (_streamBytes.Count, _totalFrames, _totalBytes, Interlocked.Read(ref _rejections));
        }
    }
}
