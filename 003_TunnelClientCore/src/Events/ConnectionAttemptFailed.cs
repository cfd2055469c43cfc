namespace Tunnel.ClientCore.Events;

/// <summary>
/// Published when a client connection attempt fails (before reconnect/backoff
/// begins). This is a client-side lifecycle event, distinct from tunnel state —
/// it does not change state.
/// </summary>
public sealed record ConnectionAttemptFailed : TunnelEvent
{
    /// <summary>
    /// The underlying exception that caused this attempt to fail.
    /// </summary>
    public required Exception Failure { get; init; }

    /// <summary>
    /// The backoff duration the client will wait before the next attempt.
    /// </summary>
    public required TimeSpan RetryIn { get; init; }
}
