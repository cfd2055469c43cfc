/*
 * Coordinates handing a tunnel's work from an expected run to a successor. The first of BeginDrain
 * or AbortBeforeDrain decides whether the hand-over proceeds, and Activation carries that
 * decision. The successor's ID is set first and then proven once by CaptureStartedRun, which
 * starts watching for retirement. StartedRunRetirement reports the hand-over only when the new
 * loop, the worker and the old run's cancellation have all finished and Completion ended Started;
 * otherwise it reports null. Finish publishes the outcome, blocks any later activation and
 * disposes the linked source.
 */
namespace Tunnel.ClientCore.Supervision;

/// <summary>
/// Describes a completed hand-over: FromRunId is the expected run, and ToRunId is the successor
/// that was captured.
/// </summary>
public sealed class TunnelWorkRetirement
{
    internal TunnelWorkRetirement(Guid operationId, Guid fromRunId, Guid toRunId, string? revision)
    {
        OperationId = operationId;
        FromRunId = fromRunId;
        ToRunId = toRunId;
        TargetRevision = revision;
    }

    public Guid OperationId { get; }
    public Guid FromRunId { get; }
    public Guid ToRunId { get; }
    public string? TargetRevision { get; }
}

public sealed record TunnelWorkReplacementPreparation(
    TunnelWorkReplacementPreparationStatus Status,
    TunnelWorkReplacement? Operation = null);

public sealed class TunnelWorkReplacement
{
    private bool _startedRunCaptured;

    /// <summary>
    /// Linked to the host token, so host shutdown also cancels this replacement; Finish disposes
    /// it.
    /// </summary>
    private readonly CancellationTokenSource _cancellation;
    private readonly TaskCompletionSource<TunnelWorkReplacementOutcome> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<TunnelWorkRetirement?> _retirement = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private Task _retirementObservation = Task.CompletedTask;
    private readonly TaskCompletionSource _workerFinished = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<bool> _activation = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly object _dispatchGate = new();
    private readonly object _identityGate = new();

    internal Task ExecutionObservation { get; private set; } = Task.CompletedTask;
    internal Task CancellationDispatch { get; private set; } = Task.CompletedTask;
    internal Task CancellationObservation { get; private set; } = Task.CompletedTask;

    internal TunnelWorkReplacement(Guid operationId, Guid expectedRunId, string? targetRevision, CancellationToken hostToken)
    {
        OperationId = operationId;
        ExpectedRunId = expectedRunId;
        TargetRevision = targetRevision;
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(hostToken);
    }

    public Guid OperationId { get; }
    public Guid ExpectedRunId { get; }
    public string? TargetRevision { get; }
    public Guid? NewRunId
    {
        // Reads and writes of NewRunId take _identityGate, the same lock CaptureStartedRun holds
        // while comparing against it.
        get { lock (_identityGate) { return field; } }
        internal set { lock (_identityGate) { field = value; } }
    }
    public Task<TunnelWorkReplacementOutcome> Completion => _completion.Task;

    public Task<TunnelWorkRetirement?> StartedRunRetirement => _retirement.Task;

    internal void CaptureStartedRun(Guid runId, Task loop)
    {
        lock (_identityGate)
        {
            // The successor's identity is generated before its loop is known, then
            // proven by this one-time capture before retirement is observable.
            if (_startedRunCaptured || runId == Guid.Empty || NewRunId != runId)
            {
                throw new InvalidOperationException("Invalid started run capture.");
            }
            _startedRunCaptured = true;
        }

        // Both tasks are read at capture time. If the old run's cancellation has not been
        // dispatched yet, this is still the completed placeholder.
        var cancellation = CancellationObservation;
        var worker = Worker;
        _retirementObservation = ObserveRetirementAsync(runId, loop, worker, cancellation);
    }

    private async Task ObserveRetirementAsync(Guid runId, Task loop, Task worker, Task cancellation)
    {
        try
        {
            await Task.WhenAll(loop, worker, cancellation).ConfigureAwait(false);
            // Awaiting Completion here keeps retirement from resolving before Finish sets the
            // outcome.
            var outcome = await Completion.ConfigureAwait(false);
            _retirement.TrySetResult(outcome is TunnelWorkReplacementOutcome.Started
                ? new TunnelWorkRetirement(OperationId, ExpectedRunId, runId, TargetRevision)
                : null);
        }
        catch
        {
            // If any awaited task faults or is cancelled, retirement resolves to null, so
            // StartedRunRetirement never faults.
            _retirement.TrySetResult(null);
        }
    }

    internal Task Worker => _workerFinished.Task;

    /// <summary>
    /// Reading Exception marks a fault as observed, so it is never raised through
    /// TaskScheduler.UnobservedTaskException.
    /// </summary>
    internal void AttachExecution(Task execution) => ExecutionObservation = execution.ContinueWith(
        completed =>
        {
            if (completed.IsFaulted)
            {
                _ = completed.Exception;
            }
        },
        CancellationToken.None,
        TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

    internal void MarkWorkerFinished() => _workerFinished.TrySetResult();

    public bool CancellationDispatchFaulted => CancellationDispatch.IsFaulted;

    private void TrackCancellation(Task dispatch)
    {
        CancellationDispatch = dispatch;
        CancellationObservation = dispatch.ContinueWith(
            completed =>
            {
                if (completed.IsFaulted)
                {
                    _ = completed.Exception;
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    internal Task SignalOldCancellation(CancellationTokenSource source)
    {
        lock (_dispatchGate)
        {
            // _dispatchStarted, guarded by _dispatchGate, lets the old source be cancelled only
            // once; later calls return the same dispatch task.
            if (!_dispatchStarted)
            {
                _dispatchStarted = true;
                Task dispatch;
                try
                {
                    dispatch = source.CancelAsync();
                }
                catch (ObjectDisposedException)
                {
                    // A source that is already disposed counts as a finished dispatch.
                    dispatch = Task.CompletedTask;
                }
                TrackCancellation(dispatch);
            }
            return CancellationDispatch;
        }
    }

    internal CancellationToken Cancellation => _cancellation.Token;

    private int _stoppedByIntent;
    internal bool StoppedByIntent => Volatile.Read(ref _stoppedByIntent) != 0;

    private int _activationState;
    private bool _dispatchStarted;

    internal Task<bool> Activation => _activation.Task;

    public bool BeginDrain()
    {
        // _activationState is 0 while undecided, 1 once draining, and 2 once aborted or finished.
        // The compare-exchange makes the first caller win: after Finish, BeginDrain returns false.
        if (Interlocked.CompareExchange(ref _activationState, 1, 0) != 0)
        {
            return false;
        }
        _activation.TrySetResult(true);
        return true;
    }

    public bool AbortBeforeDrain()
    {
        if (Interlocked.CompareExchange(ref _activationState, 2, 0) != 0)
        {
            return false;
        }
        _activation.TrySetResult(false);
        return true;
    }

    internal Task CancelAsync(bool byIntent)
    {
        if (byIntent)
        {
            // The flag is set before cancelling, so code woken by the cancellation already reads
            // StoppedByIntent as true.
            Interlocked.Exchange(ref _stoppedByIntent, 1);
        }
        try
        {
            // After Finish has disposed the source, this throws ObjectDisposedException, which is
            // returned as a completed task.
            return _cancellation.CancelAsync();
        }
        catch (ObjectDisposedException)
        {
            return Task.CompletedTask;
        }
    }

    internal void Finish(TunnelWorkReplacementOutcome result)
    {
        // Forcing state 2 makes later BeginDrain and AbortBeforeDrain calls return false; an
        // activation still undecided then resolves as aborted.
        Interlocked.Exchange(ref _activationState, 2);
        _activation.TrySetResult(false);
        _completion.TrySetResult(result);
        // Any outcome other than Started resolves retirement to null right away; a Started outcome
        // leaves that to ObserveRetirementAsync.
        if (result is not TunnelWorkReplacementOutcome.Started)
        {
            _retirement.TrySetResult(null);
        }
        _cancellation.Dispose();
    }
}
