/*
 * Keeps one named concern on the coordinator in step with how many pooled connections are alive.
 * It re-checks on a fixed timer and whenever the pool reports a failed connection. The failure
 * handler is attached in the constructor, so event-driven checks run even before Start. Start
 * launches the timer loop. Evaluate trips the concern only when some, but fewer than half rounded
 * up, of the connections are alive, and clears it otherwise. DisposeAsync detaches the handler,
 * cancels and awaits the loop, then disposes the token source.
 */
using Tunnel.ClientCore.Transport;

namespace Tunnel.ClientCore.Degraded;

/// <summary>
/// Watches the relay connection pool and trips the <see cref="ConcernName"/> concern
/// while some — but not all — of its connections are dead.
/// </summary>
/// <remarks>
/// "All dead" is deliberately NOT this concern's domain: when no connection is alive the
/// concern is cleared rather than tripped.
/// </remarks>
public sealed class PoolHealthMonitor : IAsyncDisposable
{
    public const string ConcernName = "pool-health";

    private static readonly TimeSpan DefaultEvaluationInterval = TimeSpan.FromSeconds(5);

    private readonly IConnectionPool _pool;
    private readonly DegradedHealthCoordinator _coordinator;
    private readonly TimeSpan _evaluationInterval;
    private readonly CancellationTokenSource _stopSource = new();

    private Task? _evaluationLoop;
    private bool _disposed;

    public PoolHealthMonitor(
        IConnectionPool pool,
        DegradedHealthCoordinator coordinator,
        TimeSpan? evaluationInterval = null)
    {
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(coordinator);

        _pool = pool;
        _coordinator = coordinator;
        _evaluationInterval = evaluationInterval ?? DefaultEvaluationInterval;
        // DisposeAsync removes this handler again; until then every reported failure re-evaluates
        // at once instead of waiting for the next tick.
        _pool.ConnectionFailed += OnConnectionFailed;
    }

    /// <summary>Starts periodic evaluation. The loop ends when this object is disposed.</summary>
    public void Start()
    {
        // The ??= keeps the first loop, so calling Start again does not launch a second timer.
        _evaluationLoop ??= Task.Run(() => EvaluationLoopAsync(_stopSource.Token));
    }

    private async Task EvaluationLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(_evaluationInterval);
        try
        {
            // The first evaluation comes one interval after Start, not immediately. Cancellation
            // by DisposeAsync makes the wait throw, which ends the loop through the catch below.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                Evaluate();
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on dispose.
        }
    }

    /// <summary>
    /// The connection id and exception are ignored; health is recomputed from the pool's current
    /// counts.
    /// </summary>
    private void OnConnectionFailed(int connectionId, Exception ex) => Evaluate();

    /// <summary>Re-evaluates pool health against the coordinator. Idempotent.</summary>
    internal void Evaluate()
    {
        var alive = _pool.AliveConnectionCount;
        var minimumHealthy = MinimumHealthy(_pool.PoolSize);

        // Example: PoolSize 5 gives a minimum of 3, so 1 or 2 alive trips, while 0 or 3 or more
        // clears. A pool of size 1 never trips, because it has no partial state.
        if (alive > 0 && alive < minimumHealthy)
        {
            _coordinator.Trip(ConcernName, $"pool:partial-failure alive={alive}/{_pool.PoolSize}");
        }
        else
        {
            // Healthy again, OR the pool is fully dead. Full death is not this concern's
            // domain, so this concern clears too.
            _coordinator.Clear(ConcernName);
        }
    }

    /// <summary>
    /// The smallest number of live connections that still counts as a healthy pool.
    /// Half, rounded up.
    /// </summary>
    internal static int MinimumHealthy(int poolSize) => (int)Math.Ceiling(poolSize / 2.0);

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set before any await, so a second call returns at once.
        _disposed = true;
        // Detached before cancelling, so later failure events stop reaching Evaluate.
        _pool.ConnectionFailed -= OnConnectionFailed;

        await _stopSource.CancelAsync();
        if (_evaluationLoop is not null)
        {
            try
            {
                await _evaluationLoop;
            }
            catch (OperationCanceledException)
            {
                // Expected.
            }
        }

        // Disposed only after the loop has ended, because the loop's wait still uses this token.
        _stopSource.Dispose();
    }
}
