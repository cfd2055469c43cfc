namespace Tunnel.ClientCore.CircuitBreaker;

/// <summary>
/// A consistent snapshot of a <see cref="CircuitBreaker"/>'s counters.
/// </summary>
public sealed class CircuitBreakerMetrics
{
    public CircuitState State { get; init; }
    public long TotalRequests { get; init; }
    public long TotalSuccesses { get; init; }
    public long TotalFailures { get; init; }
    public long TotalRejected { get; init; }
    public int CurrentFailureCount { get; init; }
    public DateTime LastFailureTime { get; init; }
    public DateTime LastStateChangeTime { get; init; }
    public TimeSpan TimeSinceLastFailure { get; init; }
    public TimeSpan TimeInCurrentState { get; init; }
}
