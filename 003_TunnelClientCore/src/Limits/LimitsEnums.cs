namespace Tunnel.ClientCore.Limits;

/// <summary>
/// Types of limits that can be enforced.
/// </summary>
public enum LimitType
{
    ConcurrentStreams,
    FrameSize,
    StreamDuration,
    SessionDuration,
    SessionBandwidth,
    SystemOverload
}

/// <summary>
/// Action to take when limit is violated.
/// </summary>
public enum LimitViolationAction
{
    LogWarning,
    LogOnly = LogWarning,
    RejectNew,
    TerminateSession
}
