namespace Tunnel.ClientCore.Reconnect;

/// <summary>
/// Runs every supplied <see cref="IWakeSignalSource" /> and emits a single
/// debounced <see cref="IWakeSignalSource.OnWakeUp" /> when ANY of them fires. The
/// debounce window collapses the "near-simultaneous burst" pattern (session unlock
/// firing concurrently with a POWERBROADCAST_RESUMEAUTOMATIC, or a kernel-suspend
/// SystemEvents.PowerModeChanged race). Without debouncing the reconnect supervisor's
/// retry poll restarts repeatedly during a single wake window — wasteful but
/// survivable; with it, the supervisor settles on one post-wake iteration.
/// </summary>
public sealed class CompositeWakeSignalSource : IWakeSignalSource, IDisposable
{
    readonly IReadOnlyList<IWakeSignalSource> _sources;
    readonly TimeSpan _debounceWindow;
    readonly Func<DateTimeOffset> _now;
    readonly object _gate = new();
    DateTimeOffset _lastFireUtc = DateTimeOffset.MinValue;
    bool _started;

    public event Action? OnWakeUp;

    public CompositeWakeSignalSource(IEnumerable<IWakeSignalSource> sources)
        : this(sources, TimeSpan.FromMilliseconds(500), () => DateTimeOffset.UtcNow)
    {
    }

    /// Test seam — a deterministic clock and a wider debounce window let the
    /// suppression behaviour stay reproducible.
    internal CompositeWakeSignalSource(IEnumerable<IWakeSignalSource> sources, TimeSpan debounceWindow, Func<DateTimeOffset> now)
    {
        _sources = sources?.ToList() ?? throw new ArgumentNullException(nameof(sources));
        _debounceWindow = debounceWindow;
        _now = now ?? throw new ArgumentNullException(nameof(now));
    }

    public void Start()
    {
        if (_started) return;
        foreach (var source in _sources)
        {
            source.OnWakeUp += OnAnySignal;
            source.Start();
        }

        _started = true;
    }

    public void Stop()
    {
        if (!_started) return;
        foreach (var source in _sources)
        {
            source.OnWakeUp -= OnAnySignal;
            source.Stop();
        }

        _started = false;
    }

    public void Dispose()
    {
        Stop();
        foreach (var source in _sources)
        {
            source.Dispose();
        }
    }

    void OnAnySignal()
    {
        bool fire;
        lock (_gate)
        {
            var now = _now();
            if (now - _lastFireUtc < _debounceWindow)
            {
                fire = false;
            }
            else
            {
                _lastFireUtc = now;
                fire = true;
            }
        }

        if (fire) OnWakeUp?.Invoke();
    }
}
