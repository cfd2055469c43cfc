namespace Tunnel.ClientCore.CircuitBreaker;

/// <summary>
/// Thrown instead of running a call while the circuit is open (or its half-open test calls are used up).
/// </summary>
public sealed class CircuitBreakerOpenException : Exception
{
    public CircuitBreakerOpenException(string message)
        : base(message)
    {
    }
}
