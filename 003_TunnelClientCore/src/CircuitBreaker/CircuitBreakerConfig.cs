namespace Tunnel.ClientCore.CircuitBreaker;

/// <summary>
/// Thresholds of a <see cref="CircuitBreaker"/>.
/// </summary>
public sealed class CircuitBreakerConfig
{
    /// <summary>Consecutive failures that open the circuit.</summary>
    public int FailureThreshold { get; init; }

    /// <summary>How long the circuit stays open after the last failure.</summary>
    public TimeSpan OpenDuration { get; init; }

    /// <summary>Test calls admitted while half open; that many successes close the circuit.</summary>
    public int HalfOpenMaxRequests { get; init; }

    /// <summary>Time allowed to one protected call.</summary>
    public TimeSpan OperationTimeout { get; init; }

    /// <summary>5 failures, 30 s open, 3 test calls, 60 s per call.</summary>
    public static CircuitBreakerConfig Default() => new()
    {
        FailureThreshold = 5,
        OpenDuration = TimeSpan.FromSeconds(30),
        HalfOpenMaxRequests = 3,
        OperationTimeout = TimeSpan.FromSeconds(60),
    };
}
