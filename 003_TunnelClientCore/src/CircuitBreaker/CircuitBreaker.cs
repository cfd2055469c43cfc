/*
 * Guards async calls with a three-state breaker whose counters all change under one lock. In
 * Closed, consecutive failures are counted and any success resets the count; reaching
 * FailureThreshold opens the circuit. Open rejects calls with CircuitBreakerOpenException until
 * OpenDuration has passed since the last failure, and the next call then moves the circuit to
 * HalfOpen. HalfOpen admits at most HalfOpenMaxRequests test calls: that many successes close the
 * circuit, and any failure reopens it. The admission check happens before the action runs and the
 * outcome is recorded after it, with the action itself running outside the lock.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Tunnel.ClientCore.CircuitBreaker;

/// <summary>
/// Circuit breaker implementation to prevent cascading failures
/// </summary>
public class CircuitBreaker
{
    private readonly object _lock = new();
    private readonly CircuitBreakerConfig _config;
    private readonly string _name;

    private CircuitState _state = CircuitState.Closed;
    /// <summary>
    /// Consecutive failures while Closed; it is also reported as CurrentFailureCount.
    /// </summary>
    private int _failureCount;
    /// <summary>
    /// Successful test calls in the current HalfOpen period.
    /// </summary>
    private int _successCount;
    /// <summary>
    /// Test calls admitted since entering HalfOpen; it is not decremented when a call finishes.
    /// </summary>
    private int _halfOpenRequestCount;
    /// <summary>
    /// Stays at MinValue until the first failure, and GetMetrics then reports a zero time since the
    /// last failure.
    /// </summary>
    private DateTime _lastFailureTime = DateTime.MinValue;
    private DateTime _lastStateChangeTime = DateTime.UtcNow;

    // Metrics
    private long _totalRequests;
    private long _totalSuccesses;
    private long _totalFailures;
    private long _totalRejected;

    public CircuitBreaker(CircuitBreakerConfig config, string name = "CircuitBreaker")
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _name = name;
    }

    /// <summary>
    /// Current state of the circuit breaker
    /// </summary>
    public CircuitState State
    {
        get
        {
            lock (_lock)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// Execute a function with circuit breaker protection
    /// </summary>
    public async Task<T> ExecuteAsync<T>(Func<Task<T>> action, CancellationToken cancellationToken = default)
    {
        // The admission decision is taken under the lock, which is released before the await
        // because a lock statement cannot span an await.
        lock (_lock)
        {
            _totalRequests++;

            // If circuit is Open, check if we should transition to HalfOpen
            if (_state == CircuitState.Open)
            {
                var timeSinceLastFailure = DateTime.UtcNow - _lastFailureTime;

                // For example, with OpenDuration 30 s and the last failure at 10:00:00, a call at
                // 10:00:31 moves to HalfOpen and one at 10:00:20 is rejected; the comparison is
                // strict.
                if (timeSinceLastFailure > _config.OpenDuration)
                {
                    ConsoleHelper.WriteLine($"[{_name}] Transitioning Open → HalfOpen (cool-down period expired)");
                    TransitionTo(CircuitState.HalfOpen);
                    _halfOpenRequestCount = 0;
                }
                else
                {
                    _totalRejected++;
                    throw new CircuitBreakerOpenException(
                        $"[{_name}] Circuit breaker is OPEN - rejecting request " +
                        $"(failures: {_failureCount}, time since last failure: {timeSinceLastFailure.TotalSeconds:F1}s)");
                }
            }

            // If circuit is HalfOpen, limit requests
            if (_state == CircuitState.HalfOpen)
            {
                // With HalfOpenMaxRequests 3, a fourth test call is rejected, and because the
                // counter only resets on the next Open to HalfOpen change or on Reset, further
                // calls stay rejected until the circuit closes or reopens.
                if (_halfOpenRequestCount >= _config.HalfOpenMaxRequests)
                {
                    _totalRejected++;
                    throw new CircuitBreakerOpenException(
                        $"[{_name}] Circuit breaker is HalfOpen - max test requests ({_config.HalfOpenMaxRequests}) reached");
                }
                _halfOpenRequestCount++;
            }
        }

        // Execute the action with timeout
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(_config.OperationTimeout);

            // The action takes no token, so the wait for it is what the timeout cuts off; the
            // cancellation then counts as a failure below.
            var result = await action().WaitAsync(cts.Token).ConfigureAwait(false);

            stopwatch.Stop();
            OnSuccess(stopwatch.Elapsed);

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            OnFailure(ex, stopwatch.Elapsed);
            throw;
        }
    }

    /// <summary>
    /// Execute an action with circuit breaker protection (no return value)
    /// </summary>
    public async Task ExecuteAsync(Func<Task> action, CancellationToken cancellationToken = default)
    {
        // Wraps the action as a bool-returning call so both overloads share one admission and
        // recording path.
        await ExecuteAsync(async () =>
        {
            await action().ConfigureAwait(false);
            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    private void OnSuccess(TimeSpan duration)
    {
        lock (_lock)
        {
            _totalSuccesses++;

            if (_state == CircuitState.HalfOpen)
            {
                _successCount++;
                ConsoleHelper.WriteLine($"[{_name}] HalfOpen test request succeeded ({_successCount}/{_halfOpenRequestCount}) - duration: {duration.TotalMilliseconds:F0}ms");

                // If we've had enough successful test requests, close the circuit
                if (_successCount >= _config.HalfOpenMaxRequests)
                {
                    ConsoleHelper.WriteLine($"[{_name}] System recovered - transitioning HalfOpen → Closed");
                    TransitionTo(CircuitState.Closed);
                    _failureCount = 0;
                    _successCount = 0;
                }
            }
            else if (_state == CircuitState.Closed)
            {
                // Reset failure count on success
                if (_failureCount > 0)
                {
                    _failureCount = 0;
                }
            }
        }
    }

    private void OnFailure(Exception exception, TimeSpan duration)
    {
        lock (_lock)
        {
            _totalFailures++;
            _failureCount++;
            // The time is updated in every state, so a HalfOpen failure restarts the full
            // OpenDuration wait.
            _lastFailureTime = DateTime.UtcNow;

            ConsoleHelper.WriteLine($"[{_name}] Operation failed: {exception.GetType().Name}: {exception.Message} " +
                             $"(failures: {_failureCount}/{_config.FailureThreshold}, duration: {duration.TotalMilliseconds:F0}ms)");

            if (_state == CircuitState.HalfOpen)
            {
                // Any failure in HalfOpen immediately opens the circuit
                ConsoleHelper.WriteLine($"[{_name}] HalfOpen test failed - transitioning HalfOpen → Open");
                TransitionTo(CircuitState.Open);
                _successCount = 0;
            }
            else if (_state == CircuitState.Closed)
            {
                // Check if we've exceeded the failure threshold
                if (_failureCount >= _config.FailureThreshold)
                {
                    ConsoleHelper.WriteLine($"[{_name}] Failure threshold reached ({_failureCount}/{_config.FailureThreshold}) - " +
                                     $"transitioning Closed → Open");
                    TransitionTo(CircuitState.Open);
                }
            }
        }
    }

    /// <summary>
    /// Callers already hold _lock; the change time recorded here feeds TimeInCurrentState in
    /// GetMetrics.
    /// </summary>
    private void TransitionTo(CircuitState newState)
    {
        var oldState = _state;
        _state = newState;
        _lastStateChangeTime = DateTime.UtcNow;

        ConsoleHelper.WriteLine($"[{_name}] State transition: {oldState} → {newState}");
    }

    /// <summary>
    /// Get metrics about circuit breaker performance
    /// </summary>
    public CircuitBreakerMetrics GetMetrics()
    {
        // All values are read under the lock, so the snapshot is consistent with itself.
        lock (_lock)
        {
            return new CircuitBreakerMetrics
            {
                State = _state,
                TotalRequests = _totalRequests,
                TotalSuccesses = _totalSuccesses,
                TotalFailures = _totalFailures,
                TotalRejected = _totalRejected,
                CurrentFailureCount = _failureCount,
                LastFailureTime = _lastFailureTime,
                LastStateChangeTime = _lastStateChangeTime,
                TimeSinceLastFailure = _lastFailureTime == DateTime.MinValue
                    ? TimeSpan.Zero
                    : DateTime.UtcNow - _lastFailureTime,
                TimeInCurrentState = DateTime.UtcNow - _lastStateChangeTime
            };
        }
    }

    /// <summary>
    /// Manually reset the circuit breaker to Closed state
    /// </summary>
    public void Reset()
    {
        // Clears the failure, success and test-call counters and forces the Closed state, whatever
        // the current state is.
        lock (_lock)
        {
            ConsoleHelper.WriteLine($"[{_name}] Manual reset - transitioning to Closed");
            TransitionTo(CircuitState.Closed);
            _failureCount = 0;
            _successCount = 0;
            _halfOpenRequestCount = 0;
        }
    }
}
