/*
 * Runs one tunnel's work inside a reconnect loop on its own supervision task, tracking state,
 * retry count, last error and why the run ended, so snapshots and divergence checks can be read
 * from other threads. Each run gets a fresh cancellation source linked to the supervisor token and
 * a new run id, and StartLocked is the only place that publishes them. Stops either cancel that
 * source directly or, while a work replacement targets the current run, hand cancellation to that
 * replacement. A replacement is prepared against a known run id, waits for activation, drains the
 * old loop within a grace budget, then swaps the work and starts a new run under the lifecycle
 * lock, unless a stop by intent or host shutdown came first.
 */
namespace Tunnel.ClientCore.Supervision;

using System.Diagnostics;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Reconnect;

public sealed class TunnelRunner : IAsyncDisposable
{
  /// <summary>
  /// Not readonly because a successful replacement overwrites it under the lock before starting the
  /// next run; the loop reads it on every attempt.
  /// </summary>
  private Func<CancellationToken, Task> _work;
  private readonly IWakeSignalSource? _wake;
  private readonly Func<Exception, bool> _shouldRetry;
  private readonly Func<bool>? _readinessProbe;
  private readonly Func<RetryAttempt, ValueTask>? _onRetry;
  private readonly IAutoTunnelIdentity? _leaseHolder;
  private readonly bool _openTunnelScope;
  private readonly Action? _replacementRegistrationCheckpoint;
  /// <summary>
  /// Serializes starting, replacement bookkeeping and stop requests, so a replacement cannot start
  /// a run after a stop by intent has been recorded.
  /// </summary>
  private readonly object _lifecycleGate = new();

  // The cancellation source belongs to the currently published run and
  // must not be disposed while the supervision task can still observe it.
  private CancellationTokenSource? _cts;
  private volatile Task _loop = Task.CompletedTask;
  /// <summary>
  /// Identifies the published run; replacements and stops compare against it so they act only on
  /// the run they were aimed at.
  /// </summary>
  private Guid _runId;
  /// <summary>
  /// Bumped on every stop by intent; a replacement captures it at preparation and refuses to start
  /// if it changed by the time the old loop drained.
  /// </summary>
  private long _intentEpoch;
  /// <summary>
  /// At most one replacement is in flight; while set, it stands in for Completion and keeps
  /// HasEnded false.
  /// </summary>
  private TunnelWorkReplacement? _replacement;
  /// <summary>
  /// A finished replacement whose cancellation observation has not completed; Start and new
  /// replacements refuse while it is pending.
  /// </summary>
  private TunnelWorkReplacement? _retiredReplacement;
  private string? _configurationRevision;

  // Read by the admin/supervisor thread while RunLoopAsync writes on the
  // supervision task — volatile gives readers a fresh, well-ordered view.
  private volatile TunnelRunnerState _state;
  private Exception? _lastError;
  private int _retryCount;
  private DateTimeOffset? _lastReadyAtUtc;

  /// <summary>
  /// Set before cancellation so StopReason can tell a caller's stop from host shutdown.
  /// </summary>
  private volatile bool _stopRequestedByIntent;
  private volatile TunnelRunnerEndReason _endReason;
  /// <summary>
  /// What the caller asked for, set by StartLocked and by stops by intent, and compared with the
  /// end reason in IsDiverged.
  /// </summary>
  private volatile TunnelDesiredState _desired;
  public TunnelRunner(
      string name,
      Func<CancellationToken, Task> work,
      Func<Exception, bool> shouldRetry,
      IWakeSignalSource? wake = null,
      Func<bool>? readinessProbe = null,
      Func<RetryAttempt, ValueTask>? onRetry = null,
      bool enabled = true,
      IAutoTunnelIdentity? leaseHolder = null,
      bool openTunnelScope = true,
      Action? replacementRegistrationCheckpoint = null)
  {
    // Null, empty and whitespace-only names throw; others are trimmed, so "  edge " becomes
    // "edge".
    Name = name is { Length: > 0 } value && !string.IsNullOrWhiteSpace(value) ? value.Trim() : throw new ArgumentException("Runner name is required.", nameof(name));
    _work = work ?? throw new ArgumentNullException(nameof(work));
    _shouldRetry = shouldRetry ?? throw new ArgumentNullException(nameof(shouldRetry));
    _wake = wake;
    _readinessProbe = readinessProbe;
    _onRetry = onRetry;
    _leaseHolder = leaseHolder;
    _openTunnelScope = openTunnelScope;
    _replacementRegistrationCheckpoint = replacementRegistrationCheckpoint;
    Enabled = enabled;
  }

  public string Name { get; }

  public bool Enabled { get; }

  public TunnelRunnerState State => _state;

  public Task Completion
  {
    get
    {
      // While a replacement is pending its completion is returned instead of the loop's, so
      // awaiting callers follow the whole swap rather than the old run the swap deliberately ends.
      lock (_lifecycleGate)
        return _replacement?.Completion
          ?? _loop;
    }
  }

  public Guid RunId
  {
    get
    {
      lock (_lifecycleGate)
        return _runId;
    }
  }

  public string? ConfigurationRevision
  {
    get
    {
      lock (_lifecycleGate)
        return _configurationRevision;
    }
  }

  // Explicit completion beats the loop's ambient Task.IsCompleted value.
  public bool HasEnded
  {
    get
    {
      // A pending replacement hides the old run's end reason, since the old loop is expected to
      // end during the swap.
      lock (_lifecycleGate)
        return _replacement is null && _endReason != TunnelRunnerEndReason.NotEnded;
    }
  }

  public bool ReplacementPending
  {
    get
    {
      lock (_lifecycleGate)
        return _replacement is not null;
    }
  }

  public bool ReplacementCleanupPending
  {
    get
    {
      lock (_lifecycleGate)
        return _retiredReplacement is { CancellationObservation.IsCompleted: false };
    }
  }
  public TunnelRunnerEndReason EndReason => _endReason;
  public TunnelDesiredState Desired => _desired;

  // True when what the tunnel is actually doing disagrees with what the
  // caller has asked for: a runner that should be running has faulted or
  // exited on its own, or a runner that should be stopped has not ended yet.
  public bool IsDiverged => _desired switch
  {
    TunnelDesiredState.Running =>
      _endReason is TunnelRunnerEndReason.Faulted or TunnelRunnerEndReason.UnexpectedExit,
    TunnelDesiredState.Stopped =>
      _endReason is TunnelRunnerEndReason.NotEnded,
    _ => false,
  };

  /// <summary>
  /// A live read of the runner's current state.
  /// </summary>
  public TunnelStatus Snapshot()
  {
    // Without a readiness probe, Running alone counts as ready; each ready snapshot refreshes
    // LastReadyAtUtc, so it records the last snapshot that saw readiness rather than a transition
    // time.
    var ready = _state == TunnelRunnerState.Running
        && (_readinessProbe?.Invoke() ?? true);
    if (ready)
      _lastReadyAtUtc = DateTimeOffset.UtcNow;
    return new TunnelStatus(
        Name, _state, ready, _retryCount, _lastError?.Message,
        _lastReadyAtUtc, _endReason);
  }

  /// <summary>
  /// Starts a new run. Refuses while a work replacement or its
  /// cancellation cleanup is still pending.
  /// </summary>
  public void Start(CancellationToken supervisorToken)
  {
    lock (_lifecycleGate)
    {
      // A retired replacement still owns the old run's cancellation, so a start is refused until
      // its observation completes.
      if (_replacement is not null || _retiredReplacement is { CancellationObservation.IsCompleted: false })
        throw new InvalidOperationException(
          "Runner work replacement or cancellation cleanup is pending.");
      StartLocked(supervisorToken);
    }
  }

  /// <summary>Sole normal starter. Refuses a stopping old loop; replacement
  /// owns that exact transition.</summary>
  private void StartLocked(CancellationToken supervisorToken)
  {
    // A loop still draining after cancellation blocks a new start; ReplaceWorkAsync calls this
    // only after awaiting the old loop to completion.
    if (!_loop.IsCompleted)
      throw new InvalidOperationException($"Runner '{Name}' is already running.");

    // The previous loop has completed at this point, so it no longer observes the source being
    // disposed.
    _cts?.Dispose();

    // Linked, not shared: host shutdown still cancels the run, but a
    // caller-driven stop can cancel this run without touching the
    // supervisor or its sibling runners.
    _cts = CancellationTokenSource.CreateLinkedTokenSource(supervisorToken);
    // Every per-run field is reset before the loop is published, so a new run carries over no
    // error, retry count, readiness time or end reason.
    _state = TunnelRunnerState.Pending;
    _lastError = null;
    _retryCount = 0;
    _lastReadyAtUtc = null;
    _stopRequestedByIntent = false;
    _endReason = TunnelRunnerEndReason.NotEnded;
    _desired = TunnelDesiredState.Running;
    _runId = Guid.NewGuid();
    // An async method runs synchronously up to its first incomplete await, so the loop may already
    // have set Running before _loop is assigned.
    _loop = RunLoopAsync(_runId, _cts.Token);
  }

  /// <summary>
  /// Host shutdown wins against later publication.
  /// </summary>
  internal TunnelWorkReplacementPreparation PrepareWorkReplacement(
      Guid operationId, Guid expectedRunId, string targetRevision,
      Func<CancellationToken, Task> work, CancellationToken hostToken,
      TimeSpan grace, Action changed)
  {
    ArgumentNullException.ThrowIfNull(work);
    // Empty ids and a revision that is blank, longer than 256 characters or containing control
    // characters are rejected before any state is touched.
    if (operationId == Guid.Empty || expectedRunId == Guid.Empty
        || string.IsNullOrWhiteSpace(targetRevision)
        || targetRevision.Length > 256
        || targetRevision.Any(char.IsControl))
      throw new ArgumentException("Invalid replacement identity.");
    TunnelWorkReplacement operation;
    CancellationTokenSource oldCts; Task oldLoop; long epoch;
    lock (_lifecycleGate)
    {
      // A repeat call with the same operation id, run id and revision gets the in-flight operation
      // back as Existing; any other call gets Busy.
      if (_replacement is { } existing)
        return existing.OperationId == operationId
            && existing.ExpectedRunId == expectedRunId
            && existing.TargetRevision == targetRevision
          ? new(TunnelWorkReplacementPreparationStatus.Existing, existing)
          : new(TunnelWorkReplacementPreparationStatus.Busy);
      if (_retiredReplacement is { CancellationObservation.IsCompleted: false })
        return new(TunnelWorkReplacementPreparationStatus.Busy);
      // A retired replacement whose cancellation observation has completed is dropped here.
      _retiredReplacement = null;
      if (_runId != expectedRunId)
        return new(TunnelWorkReplacementPreparationStatus.WrongRun);
      // Replacement is offered only for a live run the caller still wants: host shutdown, no run
      // yet, a completed loop, a recorded end, a disabled runner or a stop by intent all return
      // NotRunning.
      if (hostToken.IsCancellationRequested || _cts is null || _loop.IsCompleted
          || _endReason != TunnelRunnerEndReason.NotEnded
          || !Enabled || _desired == TunnelDesiredState.Stopped)
        return new(TunnelWorkReplacementPreparationStatus.NotRunning);
      // The old run's source, loop and intent epoch are captured now so the worker can later
      // detect a stop or restart that happened in between.
      oldCts = _cts; oldLoop = _loop; epoch = _intentEpoch;
      operation = new(operationId, expectedRunId, targetRevision, hostToken);
      // Published before the worker is attached, so concurrent stops can already find and cancel
      // this operation.
      _replacement = operation;
    }
    try
    {
      // If the checkpoint or attaching throws, the operation is unpublished and finished as
      // Failed, and Prepared is still returned with it so the caller can read that outcome.
      _replacementRegistrationCheckpoint?.Invoke();
      operation.AttachExecution(ReplaceWorkAsync(
          operation, oldCts, oldLoop, epoch, work, hostToken, grace, changed));
    }
    catch
    {
      lock (_lifecycleGate) { if (ReferenceEquals(_replacement, operation)) _replacement = null; }
      operation.Finish(TunnelWorkReplacementOutcome.Failed);
      operation.MarkWorkerFinished();
    }
    changed();
    return new(TunnelWorkReplacementPreparationStatus.Prepared, operation);
  }

  private async Task ReplaceWorkAsync(
      TunnelWorkReplacement operation, CancellationTokenSource oldCts, Task oldLoop,
      long epoch, Func<CancellationToken, Task> work, CancellationToken hostToken,
      TimeSpan grace, Action changed)
  {
    // Failed is the default, so any exit not classified below reports failure.
    var result = TunnelWorkReplacementOutcome.Failed;
    try
    {
      // Activation resolving false aborts without touching the old run.
      if (!await operation.Activation.WaitAsync(operation.Cancellation).ConfigureAwait(false))
        { result = TunnelWorkReplacementOutcome.Aborted; return; }
      // One grace budget covers both signalling cancellation and draining the old loop: with 10 s
      // grace and 3 s spent signalling, the old loop gets the remaining 7 s; if signalling used it
      // all, the result is DrainTimedOut.
      var budget = Stopwatch.StartNew();
      await operation.SignalOldCancellation(oldCts)
          .WaitAsync(grace, operation.Cancellation).ConfigureAwait(false);
      var remaining = grace - budget.Elapsed;
      if (remaining <= TimeSpan.Zero) throw new TimeoutException();
      await oldLoop.WaitAsync(remaining, operation.Cancellation).ConfigureAwait(false);
      // The checks and the start share the lock with stop requests, so a stop by intent recorded
      // before this block wins, and one recorded after it stops the new run instead.
      lock (_lifecycleGate)
      {
        // A stop by intent since preparation shows up as a changed epoch even when it was recorded
        // while no replacement was pending.
        if (operation.StoppedByIntent || _intentEpoch != epoch
            || _desired == TunnelDesiredState.Stopped)
          { result = TunnelWorkReplacementOutcome.StoppedByIntent; return; }
        if (hostToken.IsCancellationRequested || operation.Cancellation.IsCancellationRequested)
          { result = TunnelWorkReplacementOutcome.HostStopping; return; }
        // Another start, replacement or run change since preparation means this swap no longer
        // matches the published run.
        if (!ReferenceEquals(_replacement, operation) || _runId != operation.ExpectedRunId
            || !ReferenceEquals(_loop, oldLoop))
          { result = TunnelWorkReplacementOutcome.Failed; return; }
        _work = work;
        _configurationRevision = operation.TargetRevision;
        // The new run is linked to the host token passed to the replacement, not the supervisor
        // token of the earlier start.
        StartLocked(hostToken);
        operation.NewRunId = _runId;
        operation.CaptureStartedRun(_runId, _loop);
        result = TunnelWorkReplacementOutcome.Started;
      }
    }
    catch (TimeoutException) { result = TunnelWorkReplacementOutcome.DrainTimedOut; }
    catch (OperationCanceledException)
      { result = operation.StoppedByIntent ? TunnelWorkReplacementOutcome.StoppedByIntent
          : TunnelWorkReplacementOutcome.HostStopping; }
    catch (Exception) { result = TunnelWorkReplacementOutcome.Failed; }
    finally
    {
      lock (_lifecycleGate)
      {
        if (ReferenceEquals(_replacement, operation)) _replacement = null;
        // An operation whose cancellation observation is still incomplete stays retired, blocking
        // Start and further replacements until it completes.
        if (!operation.CancellationObservation.IsCompleted)
          _retiredReplacement = operation;
      }
      // MarkWorkerFinished runs even if Finish or the change callback throws, so waiters on the
      // worker are released.
      try { operation.Finish(result); changed(); }
      finally { operation.MarkWorkerFinished(); }
    }
  }

  private async Task RunLoopAsync(Guid executionRunId, CancellationToken ct)
  {
    using var executionScope = TunnelWorkExecution.Enter(executionRunId);
    // Both scopes span the whole loop including retries and are disposed however the loop ends; a
    // null scope is skipped by using.
    using var tunnelScope = _openTunnelScope ? ConsoleHelper.BeginTunnelScope(Name) : null;
    try
    {
      await ReconnectLoop.RunAsync(
          async c =>
          {
            // Entering the work sets Running and clears the retry count; onRetry below then sets
            // it from the attempt number, so it reflects the current streak of retries.
            _state = TunnelRunnerState.Running;
            _retryCount = 0;

            // Await the work directly so a faulted work task propagates
            // straight back into ReconnectLoop.
            await _work(c).ConfigureAwait(false);
          },
          _wake,
          _shouldRetry,
          onRetry: async attempt =>
          {
            _retryCount = attempt.AttemptNumber;
            _lastError = attempt.Exception;
            _state = TunnelRunnerState.Reconnecting;
            if (_onRetry is not null)
              await _onRetry(attempt).ConfigureAwait(false);
          },
          leaseHolder: _leaseHolder,
          ct: ct)
        .ConfigureAwait(false);

      _state = TunnelRunnerState.Stopped;
      // A normal return with the token cancelled is a stop or shutdown; otherwise the work ended
      // on its own, which IsDiverged treats as divergence.
      _endReason = ct.IsCancellationRequested ? StopReason() : TunnelRunnerEndReason.UnexpectedExit;
    }
    catch (OperationCanceledException) when (ct.IsCancellationRequested)
    {
      _state = TunnelRunnerState.Stopped;
      _endReason = StopReason();
    }
    catch (Exception ex)
    {
      // Errors are recorded rather than rethrown, so the loop task completes successfully and
      // Completion waiters do not see the exception.
      _endReason = TunnelRunnerEndReason.Faulted;
      _lastError = ex;
      _state = TunnelRunnerState.Faulted;
      // Isolation is the whole point: a faulted runner must not take the
      // supervisor or sibling runners down with it.
    }
  }

  /// <summary>
  /// Shutdown covers cancellation from the linked supervisor token and stops made without intent.
  /// </summary>
  private TunnelRunnerEndReason StopReason() => _stopRequestedByIntent
      ? TunnelRunnerEndReason.StoppedByIntent
      : TunnelRunnerEndReason.Shutdown;

  /// <summary>
  /// Record-then-cancel, atomically: the intent flag is set BEFORE the
  /// cancellation signal reaches the run's CancellationToken, so the loop
  /// can never observe the cancellation without also seeing the intent.
  /// The desired state flips synchronously here, independent of when the
  /// loop task actually settles.
  /// </summary>
  public async Task<bool> RequestStopByIntentAsync()
  {
    CancellationTokenSource? cts;
    TunnelWorkReplacement? replacement; TunnelWorkReplacement? retired; Guid runId;
    lock (_lifecycleGate)
    {
      // All intent fields change inside the lock, before any cancellation below, so a replacement
      // checking under the same lock sees the stop.
      _stopRequestedByIntent = true;
      _desired = TunnelDesiredState.Stopped;
      _intentEpoch++;
      cts = _cts;
      replacement = _replacement; retired = _retiredReplacement; runId = _runId;
      var owner = replacement ?? retired;
      if (cts is not null && owner is not null && owner.ExpectedRunId == runId)
        owner.SignalOldCancellation(cts);
    }
    // Passes true so the pending replacement is cancelled as a stop by intent.
    if (replacement is not null) await replacement.CancelAsync(true).ConfigureAwait(false);
    // False means no run was ever started, though the intent is still recorded.
    if (cts is null)
      return false;

    // While a replacement or retired replacement targets this run, cancellation goes through it so
    // it can observe the old run's cancellation; otherwise the source is cancelled directly.
    var cancellationOwner = replacement ?? retired;
    if (cancellationOwner is not null && cancellationOwner.ExpectedRunId == runId)
      cancellationOwner.SignalOldCancellation(cts);
    else
      { try { await cts.CancelAsync().ConfigureAwait(false); } catch (ObjectDisposedException) { } }

    return true;
  }

  /// <summary>
  /// Cancels and waits up to <paramref name="grace"/> for the run to settle.
  /// Bounded deliberately: a timed-out wait just means the task settles on
  /// its own later.
  /// </summary>
  public async Task StopAsync(TimeSpan grace, bool byIntent = false)
  {
    CancellationTokenSource? cts;
    Task loop; TunnelWorkReplacement? replacement; TunnelWorkReplacement? retired; Guid runId;
    lock (_lifecycleGate)
    {
      // Without byIntent the desired state is left as it was and the run ends as Shutdown unless
      // intent was already recorded.
      if (byIntent)
      {
        _stopRequestedByIntent = true;
        _desired = TunnelDesiredState.Stopped;
        _intentEpoch++;
      }
      cts = _cts;
      loop = _loop;
      replacement = _replacement; retired = _retiredReplacement; runId = _runId;
      var owner = replacement ?? retired;
      if (cts is not null && owner is not null && owner.ExpectedRunId == runId)
        owner.SignalOldCancellation(cts);
    }
    if (replacement is not null) await replacement.CancelAsync(byIntent).ConfigureAwait(false);
    if (cts is null)
      return;

    var cancellationOwner = replacement ?? retired;
    if (cancellationOwner is not null && cancellationOwner.ExpectedRunId == runId)
      cancellationOwner.SignalOldCancellation(cts);
    else
    {
      try { await cts.CancelAsync().ConfigureAwait(false); }
      catch (ObjectDisposedException) { } // raced DisposeAsync
    }

    try
    {
      // Each of the three waits here is bounded by grace on its own, so the whole call can take up
      // to three times grace.
      await loop.WaitAsync(grace).ConfigureAwait(false);
    }
    catch (TimeoutException) { }
    catch (OperationCanceledException) { } // the task failed/cancelled itself, still terminal

    // Same bounded-wait rationale as the loop task above, for the
    // replacement worker and the cancellation observation.
    if (replacement is not null)
    {
      try { await replacement.Worker.WaitAsync(grace).ConfigureAwait(false); }
      catch (TimeoutException) { }
    }
    if (cancellationOwner is not null)
    {
      try { await cancellationOwner.CancellationObservation.WaitAsync(grace).ConfigureAwait(false); }
      catch (TimeoutException) { }
    }
  }

  /// <summary>
  /// Turns a settled intent hold into a fault carrying <paramref name="reason"/>.
  /// A runner whose task is not yet settled, or that did not end by intent,
  /// returns false with nothing written.
  /// </summary>
  public bool AbandonHold(Exception reason)
  {
    ArgumentNullException.ThrowIfNull(reason);
    // Holding the lock keeps this from interleaving with a start that would reset the end reason
    // and state.
    lock (_lifecycleGate)
    {
      if (!_loop.IsCompleted || _endReason != TunnelRunnerEndReason.StoppedByIntent)
        return false;
      _lastError = reason;
      _state = TunnelRunnerState.Faulted;
      _endReason = TunnelRunnerEndReason.Faulted;
      return true;
    }
  }

  // True once the run has settled after a stop requested by intent.
  public bool IsHeldByIntent => _loop.IsCompleted && _endReason == TunnelRunnerEndReason.StoppedByIntent;

  public async ValueTask DisposeAsync()
  {
    // Stops without recording intent, waiting at most 5 s per stage before disposing the current
    // source.
    await StopAsync(TimeSpan.FromSeconds(5), byIntent: false).ConfigureAwait(false);
    _cts?.Dispose();
  }
}
