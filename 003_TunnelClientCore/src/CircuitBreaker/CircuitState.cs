namespace Tunnel.ClientCore.CircuitBreaker;

/// <summary>
/// State of a <see cref="CircuitBreaker"/>.
/// </summary>
public enum CircuitState
{
    /// <summary>Calls pass; consecutive failures are counted.</summary>
    Closed,

    /// <summary>Calls are rejected until the open duration has passed.</summary>
    Open,

    /// <summary>A limited number of test calls decide whether the circuit closes again.</summary>
    HalfOpen
}
