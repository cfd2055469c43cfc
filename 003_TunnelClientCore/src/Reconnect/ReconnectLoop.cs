using Tunnel.ClientCore.Identity;

namespace Tunnel.ClientCore.Reconnect;

/// <summary>
/// Per-attempt callback for the reconnect loop. Receives a <see cref="RetryAttempt"/>
/// — the 1-based attempt number, the transport failure that triggered the back-off,
/// and the delay the supervisor is about to wait.
/// </summary>
public sealed record RetryAttempt(int AttemptNumber, Exception Exception, TimeSpan Delay);

/// <summary>
/// The pure retry-loop helper used by the reconnect supervisor's outer loop.
/// Extracted so the loop's retry-decision, wake-cancellation, and back-off arithmetic
/// can each be unit-tested directly without spinning up a real connection supervisor
/// and the full reconnect pipeline.
/// </summary>
public static class ReconnectLoop
{
    /// <summary>
    /// The first back-off delay (seconds), doubled up to <see cref="MaxDelay"/>.
    /// </summary>
    public static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The cap on the back-off delay (seconds) — beyond this, every attempt waits the
    /// same 60s.
    /// </summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Repeatedly invoke <paramref name="work"/> until it completes without throwing
    /// (there is no give-up — the supervisor's contract is never to stop trying). On a
    /// retryable failure (per <paramref name="shouldRetry"/>) the loop waits with
    /// exponential backoff (1s doubling to a 60s cap, ±12.5% jitter). When
    /// <paramref name="wake"/> is non-null the wait can also be interrupted by an OS
    /// wake signal — sleep/wake fires then re-run <paramref name="work"/> immediately
    /// with the counter reset. Cancellation of <paramref name="ct"/> stops the loop.
    /// </summary>
    public static async Task RunAsync(
        Func<CancellationToken, Task> work,
        IWakeSignalSource? wake,
        Func<Exception, bool> shouldRetry,
        Func<RetryAttempt, ValueTask>? onRetry,
        IAutoTunnelIdentity? leaseHolder,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(work);
        ArgumentNullException.ThrowIfNull(shouldRetry);

        var attempt = 0;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                await work(ct).ConfigureAwait(false);
                // Returned without throwing — done.
                return;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (shouldRetry(ex))
            {
                attempt++;
                var delay = ComputeDelay(attempt);

                if (onRetry is not null)
                {
                    await onRetry(new RetryAttempt(attempt, ex, delay)).ConfigureAwait(false);
                }

                if (await WakeAwareDelayAsync(delay, wake, leaseHolder, ct).ConfigureAwait(false))
                {
                    // Woken early — wake resets the back-off so the first fast-wake
                    // retry after sleep/unlock starts at 1s.
                    attempt = 0;
                }
            }
        }

        ct.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Compute a jittered exponential-backoff delay for the given 1-based attempt
    /// number. Delays beyond <see cref="MaxDelay"/> are capped there.
    /// </summary>
    internal static TimeSpan ComputeDelay(int attemptNumber)
    {
        if (attemptNumber < 1) attemptNumber = 1;

        // Exponential: InitialDelay * 2^(attemptNumber - 1), capped at MaxDelay.
        // Compute with double to avoid TimeSpan overflow at high attempt counts.
        var exponent = Math.Min(attemptNumber - 1, 12); // 2^12 = 4096 ≥ 60s/1s — plenty past the cap
        var rawSeconds = Math.Min(InitialDelay.TotalSeconds * Math.Pow(2, exponent), MaxDelay.TotalSeconds);

        // ±12.5% jitter so a fleet of agents retrying after a server bounce doesn't
        // synchronise into lock-step.
        var jitter = rawSeconds * 0.25 * (Random.Shared.NextDouble() - 0.5);
        return TimeSpan.FromSeconds(Math.Max(0.1, rawSeconds + jitter));
    }

    /// <summary>
    /// Sleep for <paramref name="delay"/>, but cancel early if
    /// <paramref name="wake"/> is non-null and fires. Returns true when the delay
    /// was interrupted by a wake signal, false when it elapsed normally.
    /// <para>When a <paramref name="leaseHolder"/> is supplied the wait declares the
    /// lease while it idles, so the pause between connection attempts is not silent.</para>
    /// </summary>
    internal static async Task<bool> WakeAwareDelayAsync(TimeSpan delay, IWakeSignalSource? wake, IAutoTunnelIdentity? leaseHolder, CancellationToken stoppingCt)
    {
        if (wake is null)
        {
            try
            {
                await Identity.LeaseDeclaringWait.DelayAsync(leaseHolder, delay, stoppingCt).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingCt.IsCancellationRequested)
            {
                throw;
            }
            return false;
        }

        using var sleepCts = CancellationTokenSource.CreateLinkedTokenSource(stoppingCt);
        void OnWake()
        {
            // Defensive: a wake source may fire on a dispatcher thread concurrent with
            // the caller tearing down the loop and the inner-loop sleepCts — both visible
            // to the handler via closure. Swallow the disposed-token race so it never
            // reaches an unobserved-task-exception handler.
            try
            {
                sleepCts.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        wake.OnWakeUp += OnWake;
        try
        {
            await Identity.LeaseDeclaringWait.DelayAsync(leaseHolder, delay, sleepCts.Token).ConfigureAwait(false);
            return false;
        }
        catch (OperationCanceledException) when (!stoppingCt.IsCancellationRequested)
        {
            return true;
        }
        finally
        {
            wake.OnWakeUp -= OnWake;
        }
    }
}
