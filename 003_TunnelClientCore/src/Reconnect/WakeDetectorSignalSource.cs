using Tunnel.ClientCore.Infrastructure;

namespace Tunnel.ClientCore.Reconnect;

/// <summary>
/// Detects logical suspend/resume by watching for a wall-clock gap larger than the
/// process's own monotonic scheduling granularity. Works identically across
/// Windows, Linux, and macOS — every platform's wall clock advances through a
/// suspend even when the process stays paused, so a heartbeat tick observing
/// (now - lastTick) &gt; gapThreshold concludes the host slept.
/// <para>Used as a belt-and-braces second source alongside the platform-specific
/// <see cref="PlatformWakeSignalFactory"/> source, for the case where the platform
/// source misses a wake.</para>
/// </summary>
public sealed class WakeDetectorSignalSource : IWakeSignalSource, IDisposable
{
    /// <summary>Default tick interval — half the gap threshold for a comfortable
    /// margin against missed-tick noise from CPU load.</summary>
    public static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromSeconds(30);

    /// <summary>Default gap threshold — well above the worst-case GC pause and
    /// far below the typical sleep wall-time, so false-positives stay rare.</summary>
    public static readonly TimeSpan DefaultGapThreshold = TimeSpan.FromSeconds(60);

    readonly TimeSpan _checkInterval;
    readonly TimeSpan _gapThreshold;
    readonly Func<DateTimeOffset> _clock;
    readonly Action<string>? _onWakeDiagnostic;

    CancellationTokenSource? _cts;
    Task? _loopTask;
    int _started;

    public event Action? OnWakeUp;

    public WakeDetectorSignalSource(Action<string>? onWakeDiagnostic = null)
        : this(DefaultCheckInterval, DefaultGapThreshold, null, onWakeDiagnostic)
    {
    }

    /// <summary>Test seam — a deterministic clock and accelerated check interval
    /// let unit tests cover the gap-detection logic without burning real time.</summary>
    internal WakeDetectorSignalSource(
        TimeSpan checkInterval,
        TimeSpan gapThreshold,
        Func<DateTimeOffset>? clock,
        Action<string>? onWakeDiagnostic = null)
    {
        if (checkInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(checkInterval), "Check interval must be positive.");
        }

        if (gapThreshold <= checkInterval)
        {
            throw new ArgumentOutOfRangeException(nameof(gapThreshold), "Gap threshold must exceed check interval — otherwise every tick reads as a wake.");
        }

        _checkInterval = checkInterval;
        _gapThreshold = gapThreshold;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _onWakeDiagnostic = onWakeDiagnostic;
    }

    public void Start()
    {
        if (Interlocked.CompareExchange(ref _started, 1, 0) != 0)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        _loopTask = Task.Run(() => LoopAsync(_cts.Token));
    }

    public void Stop()
    {
        if (Interlocked.CompareExchange(ref _started, 0, 1) != 1)
        {
            return;
        }

        _cts?.Cancel();
        try
        {
            _loopTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
        }
        catch (OperationCanceledException)
        {
        }

        _cts?.Dispose();
        _cts = null;
        _loopTask = null;
    }

    public void Dispose() => Stop();

    async Task LoopAsync(CancellationToken ct)
    {
        var lastTick = _clock();
        using var timer = new PeriodicTimer(_checkInterval);

        try
        {
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var now = _clock();
                var gap = now - lastTick;
                lastTick = now;

                if (gap > _gapThreshold)
                {
                    _onWakeDiagnostic?.Invoke($"wall-clock-gap gap={gap.TotalSeconds:F0}s");
                    OnWakeUp?.Invoke();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
