/*
 * Counts back-to-back tunnel-error and backend-timeout outcomes taken from the event bus. It trips
 * the named concern once the count reaches the threshold and trips it again with the new count on
 * every further stall. A success resets the count and clears the concern, but only if the count
 * was above zero. The subscription made in the constructor is the only input, and Dispose ends it.
 * Interlocked operations make each increment and reset atomic.
 */
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Observability;

namespace Tunnel.ClientCore.Degraded;

/// <summary>
/// Detects sustained request stall: the agent's tunnel is up but requests are not
/// completing successfully.
/// </summary>
/// <remarks>
/// <para>
/// What counts as stall evidence:
/// </para>
/// <list type="bullet">
/// <item><description><see cref="RequestOutcomeCategory.TunnelError"/> — the relay/tunnel leg failed.</description></item>
/// <item><description><see cref="RequestOutcomeCategory.BackendTimeout"/> — the backend did not answer inside the request budget.</description></item>
/// </list>
/// <para>
/// The trip threshold is <see cref="DefaultThreshold"/> in a row unless configured otherwise.
/// Below that, clients see the error but the agent stays advertised healthy. Any other
/// outcome neither counts towards the streak nor ends it; only a success does.
/// </para>
/// </remarks>
public sealed class RequestStallDetector : IDisposable
{
    public const string ConcernName = "request-stall";

    public const int DefaultThreshold = 5;

    private readonly DegradedHealthCoordinator _coordinator;
    private readonly int _thresholdCount;
    private readonly IDisposable _subscription;

    private int _consecutiveStalls;

    public RequestStallDetector(
        IEventBus eventBus,
        DegradedHealthCoordinator coordinator,
        int thresholdCount = DefaultThreshold)
    {
        ArgumentNullException.ThrowIfNull(eventBus);
        ArgumentNullException.ThrowIfNull(coordinator);
        // Zero or negative thresholds are rejected. With a threshold of 1, a single stall trips.
        if (thresholdCount < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(thresholdCount));
        }

        _coordinator = coordinator;
        _thresholdCount = thresholdCount;
        // Kept so that Dispose can end the subscription; HandleAsync runs once per reported
        // outcome.
        _subscription = eventBus.Subscribe<HttpRequestOutcomeReported>(HandleAsync);
    }

    /// <summary>
    /// Volatile.Read returns the latest value written by the Interlocked calls on other threads.
    /// </summary>
    internal int ConsecutiveStalls => Volatile.Read(ref _consecutiveStalls);

    private Task HandleAsync(HttpRequestOutcomeReported ev)
    {
        switch (ev.Category)
        {
            case RequestOutcomeCategory.TunnelError:
            case RequestOutcomeCategory.BackendTimeout:
                // With the default threshold of 5, the fifth stall in a row trips with
                // consecutive=5 and the sixth trips again with consecutive=6.
                var stalls = Interlocked.Increment(ref _consecutiveStalls);
                if (stalls >= _thresholdCount)
                {
                    _coordinator.Trip(
                        ConcernName,
                        $"request-stall:{ev.Category} consecutive={stalls}");
                }
                break;

            case RequestOutcomeCategory.Success:
                // A real success is the proof that the streak is over. Reset and clear.
                if (Interlocked.Exchange(ref _consecutiveStalls, 0) > 0)
                {
                    // Exchange returns the previous count, so a success following another success
                    // makes no coordinator call. Any nonzero streak is cleared, even one that
                    // never reached the threshold.
                    _coordinator.Clear(ConcernName);
                }
                break;
        }

        // All work is synchronous, so an already-completed task is returned.
        return Task.CompletedTask;
    }

    public void Dispose() => _subscription.Dispose();
}
