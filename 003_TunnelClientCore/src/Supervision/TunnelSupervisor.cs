/*
 * Keeps a set of tunnel runners alive: it starts the enabled ones against one linked cancellation
 * source, then lets operators add, stop, start, abandon or hand over work for a runner by name.
 * The runner array is never mutated in place; Add swaps in a new copy under _runnersGate, so
 * readers work on a stable snapshot without locking. A one-shot change signal is replaced on every
 * change and wakes RunAsync and WaitWhileHeldAsync, which then re-read the runner set.
 * StartRunners must run once before any start or replacement can get a live token, and every
 * shutdown path drains all runners with the same grace period.
 */
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Health;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Reconnect;

namespace Tunnel.ClientCore.Supervision;

public sealed class TunnelSupervisor : IAsyncDisposable, IMultiTunnelReadiness
{
    /// <summary>
    /// Only Add swaps this reference, and it does so under _runnersGate; volatile lets lock-free
    /// readers such as FindRunner, Snapshot and LiveLoops see a whole, current array.
    /// </summary>
    private volatile TunnelRunner[] _runners;
    /// <summary>
    /// Passed to each runner's StopAsync when draining, and to work replacement.
    /// </summary>
    private readonly TimeSpan _drainGrace;
    /// <summary>
    /// Null until StartRunners runs and never reset afterwards, so a second start throws. A
    /// cancelled source means shutdown has begun, so Add and StartTunnel refuse.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly object _runnersGate = new();

    private readonly object _changeGate = new();
    /// <summary>
    /// Each completion wakes every waiter once; SignalChanged then installs a fresh source for the
    /// next round.
    /// </summary>
    private TaskCompletionSource _changed = NewChangeSignal();

    public TunnelSupervisor(IEnumerable<TunnelRunner> runners, TimeSpan? drainGrace = null)
    {
        _runners = (runners ?? throw new ArgumentNullException(nameof(runners))).ToArray();
        if (_runners.Length == 0)
        {
            throw new ArgumentException("A supervisor needs at least one runner.", nameof(runners));
        }
        var names = _runners.Select(r => r.Name).ToList();
        // Uniqueness uses the same case-insensitive comparison as FindRunner, so "Alpha" and
        // "alpha" are rejected together and lookups by name stay unambiguous.
        if (names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Count)
        {
            throw new ArgumentException("Runner names must be unique.", nameof(runners));
        }
        // With no grace given, each runner gets 30 seconds to drain.
        _drainGrace = drainGrace ?? TimeSpan.FromSeconds(30);
    }

    // May start with nothing at all — `Add` is the way in.
    private TunnelSupervisor(TimeSpan? drainGrace)
    {
        _runners = [];
        _drainGrace = drainGrace ?? TimeSpan.FromSeconds(30);
    }

    public static TunnelSupervisor CreateEmpty(TimeSpan? drainGrace = null) => new(drainGrace);

    // Composition lives in the host: it owns the reconnect loops and what
    // "work" means (forwarder / proxy host). Tests can also construct a
    // supervisor directly from runners.
    public static TunnelSupervisor FromSpec(
        TunnelSetSpec set,
        Func<TunnelSpec, Func<CancellationToken, Task>> workFactory,
        Func<Exception, bool> shouldRetry,
        Func<TunnelSpec, IAutoTunnelIdentity> leaseHolderFactory,
        // Optional wake source handed to every runner.
        IWakeSignalSource? wake = null,
        // Optional per-runner readiness probe.
        Func<TunnelSpec, Func<bool>>? readinessProbeFactory = null,
        // Optional per-runner observer of retry attempts.
        Func<TunnelSpec, Func<RetryAttempt, ValueTask>>? onRetryFactory = null,
        TimeSpan? drainGrace = null)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(workFactory);
        ArgumentNullException.ThrowIfNull(leaseHolderFactory);
        // Each spec becomes one runner. The factories run once per spec, and the optional ones
        // only when supplied. The wake source and the retry predicate are shared by all runners.
        var runners = set.Tunnels
            .Select(spec => new TunnelRunner(
                spec.Name,
                workFactory(spec),
                shouldRetry,
                wake,
                readinessProbeFactory?.Invoke(spec),
                onRetry: onRetryFactory?.Invoke(spec),
                spec.Enabled,
                leaseHolderFactory(spec)))
            .ToList();
        // Going through the public constructor applies the same empty-set and duplicate-name
        // checks.
        return new TunnelSupervisor(runners, drainGrace);
    }

    public IReadOnlyList<TunnelRunner> Runners => _runners;

    // Register a runner, then start it with the supervisor's live token —
    // only when one is running and the runner is enabled; disabled adds
    // register the runner so `start` works after an enable.
    public TunnelControlOutcome Add(TunnelRunner runner)
    {
        ArgumentNullException.ThrowIfNull(runner);
        // The token is captured inside the lock, but Start is called after it is released, so a
        // runner's start-up never runs while _runnersGate is held.
        CancellationToken? liveToken = null;
        lock (_runnersGate)
        {
            // A null source means the supervisor has not started yet; registration is still
            // allowed then, and StartRunners will later start this runner if it is enabled.
            if (_cts is { IsCancellationRequested: true })
            {
                return TunnelControlOutcome.SupervisorNotRunning;
            }
            if (_runners.Any(r => string.Equals(r.Name, runner.Name, StringComparison.OrdinalIgnoreCase)))
            {
                return TunnelControlOutcome.AlreadyInState;
            }
            // A fresh array replaces the old one, so any enumeration already in progress finishes
            // on the set it began with.
            _runners = _runners.Append(runner).ToArray();
            if (_cts is not null && runner.Enabled)
            {
                liveToken = _cts.Token;
            }
        }
        if (liveToken is { } token)
        {
            runner.Start(token);
        }
        // Wakes any hold waiting on the runner set so it re-checks.
        SignalChanged();
        return TunnelControlOutcome.Applied;
    }

    /// <summary>A supervisor always runs a configured set of tunnels.</summary>
    public bool IsMultiTunnel => true;

    public IReadOnlyList<TunnelStatus> Snapshot() => _runners.Select(r => r.Snapshot()).ToList();

    /// <summary>
    /// On an empty supervisor this is true and AnyReady is false, by the rules of LINQ All and Any
    /// on empty input.
    /// </summary>
    public bool AllReady => _runners.All(r => r.Snapshot().Ready);

    public bool AnyReady => _runners.Any(r => r.Snapshot().Ready);

    // MayExit is true once every runner's loop has finished AND none ended
    // by intent.
    public bool AllEnded => _runners.All(r => r.HasEnded);

    public bool AnyEndedByIntent => _runners.Any(r => r.EndReason == TunnelRunnerEndReason.StoppedByIntent);

    /// <summary>
    /// Example: two runners have both ended and one stopped by intent; AllEnded is true,
    /// AnyEndedByIntent is true, so MayExit is false and the hold continues. With no runners at
    /// all, MayExit is true.
    /// </summary>
    public bool MayExit => AllEnded && !AnyEndedByIntent;

    public IReadOnlyList<TunnelRunner> Diverged() => _runners.Where(r => r.IsDiverged).ToList();

    /// <summary>Resolves a tunnel by trimmed, case-insensitive name.</summary>
    public TunnelRunner? FindRunner(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }
        // Surrounding whitespace is ignored, so " alpha " resolves the runner named "Alpha".
        var trimmed = name.Trim();
        return _runners.FirstOrDefault(r => string.Equals(r.Name, trimmed, StringComparison.OrdinalIgnoreCase));
    }

    // Reported from the desired state and whether the loop is still live,
    // not from the snapshot's Ready bit.
    public string ReportedStateOf(string name)
    {
        var runner = FindRunner(name);
        if (runner is null)
        {
            // An unknown name reports "stopped" rather than an error.
            return "stopped";
        }
        // A finished loop always reports "stopped", even while desired is Running; any desired
        // value other than Running or Stopped is treated like Running.
        var loopTerminal = runner.Completion.IsCompleted;
        return runner.Desired switch
        {
            TunnelDesiredState.Running => loopTerminal ? "stopped" : "running",
            TunnelDesiredState.Stopped => "stopped",
            _ => loopTerminal ? "stopped" : "running"
        };
    }

    public async Task<TunnelControlOutcome> StopTunnelAsync(string name)
    {
        var runner = FindRunner(name);
        if (runner is null)
        {
            return TunnelControlOutcome.UnknownTunnel;
        }
        // A tunnel already stopped by intent is answered before reaching the
        // runner.
        if (runner.Desired == TunnelDesiredState.Stopped && runner.EndReason == TunnelRunnerEndReason.StoppedByIntent)
        {
            return TunnelControlOutcome.AlreadyInState;
        }
        // Every other combination is forwarded to the runner, including a runner whose loop ended
        // for some other reason; Applied is returned only after the runner's stop call completes.
        await runner.RequestStopByIntentAsync().ConfigureAwait(false);
        return TunnelControlOutcome.Applied;
    }

    public TunnelWorkReplacementPreparation PrepareWorkReplacement(
        string name,
        Guid operationId,
        Guid expectedRunId,
        string targetRevision,
        Func<CancellationToken, Task> work)
    {
        var runner = FindRunner(name);
        if (runner is null)
        {
            return new(TunnelWorkReplacementPreparationStatus.UnknownTunnel);
        }
        // _cts is read once, so the null check, the cancellation check and the token all come from
        // the same source object.
        var source = _cts;
        if (source is null || source.IsCancellationRequested)
        {
            return new(TunnelWorkReplacementPreparationStatus.NotRunning);
        }
        CancellationToken hostToken;
        try
        {
            // Reading Token throws after DisposeAsync has disposed the source; that case counts as
            // not running.
            hostToken = source.Token;
        }
        catch (ObjectDisposedException)
        {
            return new(TunnelWorkReplacementPreparationStatus.NotRunning);
        }
        // SignalChanged is passed in so the runner can wake RunAsync and WaitWhileHeldAsync when
        // the replacement changes which loops are live.
        return runner.PrepareWorkReplacement(operationId, expectedRunId, targetRevision, work, hostToken, _drainGrace, SignalChanged);
    }

    // start after stop: brings a finished runner back as the SAME runner
    // instance, using the supervisor's live token. A runner whose loop is
    // still running answers AlreadyInState.
    public TunnelControlOutcome StartTunnel(string name)
    {
        var runner = FindRunner(name);
        if (runner is null)
        {
            return TunnelControlOutcome.UnknownTunnel;
        }
        if (!runner.Completion.IsCompleted)
        {
            return TunnelControlOutcome.AlreadyInState;
        }
        if (_cts is null || _cts.IsCancellationRequested)
        {
            // No live token to start against.
            return TunnelControlOutcome.SupervisorNotRunning;
        }
        runner.Start(_cts.Token);
        SignalChanged();
        return TunnelControlOutcome.Applied;
    }

    // Returns false for an unknown runner or one that refuses; a wake is
    // signalled on success so a waiting host re-checks.
    public bool AbandonHold(string name, Exception reason)
    {
        var runner = FindRunner(name);
        if (runner is null || !runner.AbandonHold(reason))
        {
            return false;
        }
        SignalChanged();
        return true;
    }

    // Holds until MayExit; cancellation ends the hold by throwing.
    public async Task WaitWhileHeldAsync(CancellationToken cancellationToken)
    {
        // A CancellationToken cannot be awaited directly. The registration turns cancellation into
        // a task that Task.WhenAny can join, and the next pass through the loop then throws.
        var cancelled = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var registration = cancellationToken.Register(() => cancelled.TrySetResult());

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Captured before the exit re-check so a concurrent `Add` is caught.
            var changed = CurrentChangeSignal();

            if (MayExit)
            {
                return;
            }

            // The loop wakes when any live loop finishes, on any Add, StartTunnel or AbandonHold,
            // or on cancellation, and then re-checks. If every loop has ended but MayExit is
            // false, only the change signal or cancellation can wake it.
            await Task.WhenAny([.. LiveLoops(), changed, cancelled.Task]).ConfigureAwait(false);
        }
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // StartRunners is called before the try block, so if the supervisor is already running it
        // throws without draining the runners of the run in progress.
        StartRunners(ct);
        try
        {
            while (true)
            {
                // Captured BEFORE reading the runner set, like WaitWhileHeldAsync.
                var changed = CurrentChangeSignal();
                // The live loops are put into a list so that the count check and WhenAny see the
                // same set.
                var live = LiveLoops().ToList();
                // No live loops ends the hold — otherwise WhenAny would wait
                // on the change signal alone.
                if (live.Count == 0)
                {
                    break;
                }
                await Task.WhenAny([.. live, changed]).ConfigureAwait(false);
            }
        }
        finally
        {
            // The drain runs however the loop is left, including when an exception escapes.
            await DrainAllAsync().ConfigureAwait(false);
        }
    }

    // Ends only on cancel.
    public async Task RunUntilCancelledAsync(CancellationToken ct)
    {
        StartRunners(ct);
        try
        {
            try
            {
                // This waits on the linked token, so either the caller's token or a cancel from
                // StopAsync or DisposeAsync ends the wait; the resulting
                // OperationCanceledException is the expected exit.
                await Task.Delay(Timeout.Infinite, _cts!.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        finally
        {
            await DrainAllAsync().ConfigureAwait(false);
        }
    }

    private void StartRunners(CancellationToken ct)
    {
        TunnelRunner[] toStart;
        CancellationToken token;
        lock (_runnersGate)
        {
            if (_cts is not null)
            {
                throw new InvalidOperationException("Supervisor already running.");
            }

            // The source is linked, so the caller's token cancels every runner, while StopAsync
            // can cancel without touching the caller's token.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            token = _cts.Token;
            // Disabled runners stay registered but are not started here; StartTunnel can start
            // them later.
            toStart = _runners.Where(r => r.Enabled).ToArray();
        }
        foreach (var runner in toStart)
        {
            runner.Start(token);
        }
    }

    public async Task StopAsync()
    {
        if (_cts is not null)
        {
            // Swallow ObjectDisposedException: a concurrent DisposeAsync can
            // dispose the linked source before CancelAsync runs.
            try
            {
                await _cts.CancelAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // The drain below runs either way.
            }
        }
        // The drain also runs when the supervisor never started, calling StopAsync on every
        // runner.
        await DrainAllAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The enumeration is lazy, so it reads _runners and each runner's Completion only when
    /// enumerated.
    /// </summary>
    private IEnumerable<Task> LiveLoops() => _runners.Select(r => r.Completion).Where(loop => !loop.IsCompleted);

    private static TaskCompletionSource NewChangeSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private Task CurrentChangeSignal()
    {
        lock (_changeGate)
        {
            // A caller takes this task before checking its condition; a SignalChanged after that
            // point completes the task, so a change made between the check and the wait is not
            // lost.
            return _changed.Task;
        }
    }

    // Completes the current window's signal and opens the next. Safe from any
    // thread; the awaiter wakes asynchronously, and re-checks after waking.
    private void SignalChanged()
    {
        TaskCompletionSource previous;
        lock (_changeGate)
        {
            previous = _changed;
            _changed = NewChangeSignal();
        }
        // The old source is completed outside the lock. Because it was created with
        // RunContinuationsAsynchronously, waiters resume on the thread pool and not on the thread
        // that called SignalChanged.
        previous.TrySetResult();
    }

    /// <summary>
    /// All runners are stopped at the same time rather than one after another, and each gets the
    /// same grace.
    /// </summary>
    private Task DrainAllAsync() => Task.WhenAll(_runners.Select(r => r.StopAsync(_drainGrace)));

    public async ValueTask DisposeAsync()
    {
        if (_cts is not null)
        {
            try
            {
                await _cts.CancelAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // Same benign race StopAsync absorbs.
            }
        }
        // Runners are disposed one at a time, after cancellation and before the source itself is
        // disposed.
        foreach (var runner in _runners)
        {
            await runner.DisposeAsync().ConfigureAwait(false);
        }
        _cts?.Dispose();
    }
}
