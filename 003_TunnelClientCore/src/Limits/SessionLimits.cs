using Tunnel2.Protocol.Mux;

namespace Tunnel.ClientCore.Limits;

/// <summary>
/// Per-session limits checked by <see cref="LimitEnforcer"/>, and what to do on a violation.
/// </summary>
public sealed class SessionLimits
{
    /// <summary>Streams that may hold a slot at the same time.</summary>
    public int MaxConcurrentStreams { get; init; }

    /// <summary>Largest accepted frame payload, in bytes.</summary>
    public int MaxFrameSizeBytes { get; init; }

    /// <summary>When false, violations are reported but never acted on.</summary>
    public bool EnableLimitEnforcement { get; init; }

    public LimitViolationAction ViolationAction { get; init; }

    /// <summary>
    /// 1000 concurrent streams, frames up to the mux chunk bound (4 MiB), new work rejected on
    /// a violation.
    /// </summary>
    public static SessionLimits Default() => new()
    {
        MaxConcurrentStreams = 1000,
        MaxFrameSizeBytes = MuxChunkIo.MaxChunkBytes,
        EnableLimitEnforcement = true,
        ViolationAction = LimitViolationAction.RejectNew
    };
}
