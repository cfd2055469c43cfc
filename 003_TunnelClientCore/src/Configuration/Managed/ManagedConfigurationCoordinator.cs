/*
 * Serializes remote configuration commands for one tunnel through a single-slot semaphore and
 * checks each against the supervisor's live runner and the caller's binding. A valid command is
 * applied through the journal. A stored revision that differs from the launch revision prepares a
 * replacement of the tunnel work and arms a reconnect. The receipt reply is sent within the budget
 * before the replacement starts draining or is aborted. Replies and replacement observers are
 * tracked so WhenQuiescentAsync and DisposeAsync can wait on them. Forwarding-ready events from
 * the bus are validated, and the latest accepted one is kept under _readyGate.
 */
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Supervision;

namespace Tunnel.ClientCore.Configuration.Managed;

internal sealed class ManagedConfigurationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Admits one DispatchAsync at a time; WhenQuiescentAsync also passes through it to wait out an
    /// in-progress dispatch.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    private readonly TunnelSetStore _store;
    private readonly RemoteConfigurationJournal _journal;
    private readonly TunnelSupervisor _supervisor;
    private readonly string _name;
    private readonly string _launchRevision;
    private readonly Guid _tunnelId;
    private readonly Guid _processId;
    /// <summary>
    /// Builds the new work delegate for a spec and its configuration source; it is called only once
    /// a matching snapshot selection is found.
    /// </summary>
    private readonly Func<TunnelSpec, IManagedConfigurationSource, Func<CancellationToken, Task>> _work;
    private readonly CancellationToken _hostToken;
    private readonly TimeSpan _replyBudget;
    private readonly Action<string>? _checkpoint;
    private readonly IDisposable? _readySubscription;
    private readonly object _tasksGate = new();
    /// <summary>
    /// In-flight replies and replacement or retirement observers; Track's continuation removes each
    /// entry when its task finishes.
    /// </summary>
    private readonly HashSet<Task> _observations = [];
    private readonly object _readyGate = new();
    internal ManagedConfigurationGeneration? Generation { get; }
    /// <summary>
    /// Last validated forwarding observation; ObserveAsync re-validates it after a replacement
    /// completes.
    /// </summary>
    private ManagedForwardingReady? _lastForwardingObservation;
    private volatile bool _disposed;
    /// <summary>
    /// Most recent reply task; while it is still running, the next dispatch sends no reply at all.
    /// </summary>
    private Task _replyTail = Task.CompletedTask;

    internal ManagedForwardingReady? LastForwardingObservation
    {
        get { lock (_readyGate) return _lastForwardingObservation; }
    }

    internal ManagedConfigurationCoordinator(
        TunnelSetStore store,
        RemoteConfigurationJournal journal,
        TunnelSupervisor supervisor,
        string name,
        Guid tunnelId,
        string launchRevision,
        Guid processId,
        Func<TunnelSpec, IManagedConfigurationSource, Func<CancellationToken, Task>> work,
        CancellationToken hostToken,
        TimeSpan? replyBudget = null,
        Action<string>? checkpoint = null,
        IEventBus? eventBus = null,
        ManagedConfigurationGeneration? generation = null)
    {
        _store = store; _journal = journal; _supervisor = supervisor; _name = name;
        _tunnelId = tunnelId; _launchRevision = launchRevision; _processId = processId;
        _work = work; _hostToken = hostToken; Generation = generation;
        _checkpoint = checkpoint;
        // Defaults to 5 seconds and must be in (0, 5s]: a value of zero or 6 seconds throws.
        _replyBudget = replyBudget ?? TimeSpan.FromSeconds(5);
        if (_replyBudget <= TimeSpan.Zero || _replyBudget > TimeSpan.FromSeconds(5))
            throw new ArgumentOutOfRangeException(nameof(replyBudget));
        // Disposed in DisposeAsync, so no forwarding events are observed after disposal.
        _readySubscription = eventBus?.Subscribe<ManagedForwardingReady>(ObserveForwardingAsync);
    }

    /// <summary>
    /// True only while the observation names the live runner's run, that runner is desired running
    /// and not ended, every id matches or is non-empty, and the revision equals the runner's
    /// configuration revision. With no configuration revision and a launch revision "r1", the
    /// observation must carry "r1". The snapshot must then hold exactly one spec for this tunnel
    /// with the same protocol and connection limit; a duplicate TunnelId makes SingleOrDefault
    /// throw.
    /// </summary>
    private bool ValidateForwarding(ManagedForwardingReady observation, TunnelConfigurationSnapshot current)
    {
        var runner = _supervisor.FindRunner(_name);
        if (_disposed || _hostToken.IsCancellationRequested || runner is null ||
            runner.RunId != observation.RunId || runner.Desired != TunnelDesiredState.Running ||
            runner.EndReason != TunnelRunnerEndReason.NotEnded || observation.HostInstanceId != _processId ||
            observation.TunnelId != _tunnelId || observation.AttemptId == Guid.Empty ||
            observation.SessionId == Guid.Empty || observation.ClientInstanceId == Guid.Empty ||
            observation.LicenseId == Guid.Empty ||
            observation.Revision != (runner.ConfigurationRevision ?? _launchRevision) ||
            !current.NativeIdentity ||
            (Generation is null
                ? current.Revision != (observation.PersistedRevision ?? observation.Revision)
                : !Generation.Matches(_tunnelId, _name, observation.Revision, current)))
            return false;
        var spec = current.Set.Tunnels.SingleOrDefault(x => x.TunnelId == _tunnelId);
        return spec is not null && spec.Protocol == observation.Protocol &&
            spec.MaxConcurrentTcpConnections == observation.MaxConcurrentTcpConnections;
    }

    /// <summary>
    /// Never faults: any exception is swallowed and a completed task is returned.
    /// </summary>
    private Task ObserveForwardingAsync(ManagedForwardingReady observation)
    {
        try
        {
            var validated = false;
            _journal.TryObserveForwarding(observation, current =>
            {
                // Without a generation the journal callback declines, so only the raw-snapshot
                // path below can accept.
                if (Generation is null || !ValidateForwarding(observation, current)) return false;
                lock (_readyGate) _lastForwardingObservation = observation;
                validated = true;
                return true;
            });
            // Fallback validation against the persisted raw snapshot when the journal path did not
            // accept.
            if (!validated && ValidateForwarding(observation, _store.LoadManagedRawSnapshot()))
                lock (_readyGate) _lastForwardingObservation = observation;
        }
        catch { }
        return Task.CompletedTask;
    }

    internal Guid HostInstanceId => _processId;
    /// <summary>
    /// Only the currently live, still-running run may advertise.
    /// </summary>
    internal bool CanAdvertise(Guid runId)
    {
        var runner = _supervisor.FindRunner(_name);
        return !_disposed && !_hostToken.IsCancellationRequested && runner is not null &&
            runner.RunId == runId && runner.Desired == TunnelDesiredState.Running &&
            runner.EndReason == TunnelRunnerEndReason.NotEnded;
    }
    /// <summary>
    /// A binding that does not match the live run gets an outcome_unknown receipt; otherwise the
    /// journal lookup is keyed by slot, license, tunnel and command.
    /// </summary>
    internal ManagedConfigurationReceipt ReadReceipt(Guid commandId, ManagedConfigurationBinding binding)
    {
        var runner = _supervisor.FindRunner(_name);
        if (_disposed || _hostToken.IsCancellationRequested || runner is null ||
            binding.TunnelId != _tunnelId || binding.OwnedSlotId == Guid.Empty || binding.LicenseId == Guid.Empty ||
            binding.SessionId == Guid.Empty || binding.RunId == Guid.Empty || binding.RunId != runner.RunId)
            return new("unknown", null, "outcome_unknown", null, null, null);
        return _journal.LookupManaged(binding.OwnedSlotId, binding.LicenseId, _tunnelId, commandId);
    }

    internal async Task<ManagedConfigurationReceipt> DispatchAsync(
        RemoteConfigurationCommand command,
        ManagedConfigurationBinding binding,
        Func<ManagedConfigurationReceipt, CancellationToken, Task> reply,
        CancellationToken callerToken)
    {
        ArgumentNullException.ThrowIfNull(reply);
        // armed tells the finally block whether to drain or abort; entered guards the semaphore
        // release and the reply.
        TunnelWorkReplacement? replacement = null;
        var armed = false;
        var entered = false;
        var attemptReply = true;
        ManagedConfigurationReceipt receipt = new("unknown", null, "outcome_unknown", null, null, null);
        try
        {
            // A cancelled wait leaves entered false, so no reply is sent and the unknown receipt
            // is returned.
            await _serial.WaitAsync(callerToken).ConfigureAwait(false);
            entered = true;
            // Keeps at most one reply in flight; this command returns outcome_unknown without
            // replying.
            if (!_replyTail.IsCompleted) { attemptReply = false; return receipt; }
            var runner = _supervisor.FindRunner(_name);
            // Any mismatch between command, binding and live runner rejects the command as
            // unsupported_agent without touching the journal.
            if (_disposed || _hostToken.IsCancellationRequested || runner is null ||
                command.TunnelId != _tunnelId || binding.TunnelId != _tunnelId ||
                binding.LicenseId == Guid.Empty || binding.LicenseId != command.LicenseId ||
                binding.OwnedSlotId == Guid.Empty || binding.OwnedSlotId != command.AgentIdentity ||
                binding.SessionId == Guid.Empty || binding.RunId == Guid.Empty || binding.RunId != runner.RunId)
            { receipt = new("rejected", null, "unsupported_agent", null, null, null); }
            else
            {
                var storeResult = _journal.ApplyManaged(command, binding,
                    Generation is null ? null : Generation.Committed);
                receipt = _journal.ReadManaged(command);
                // Conflict with reason Revision gives revision_conflict, any other conflict gives
                // command_conflict, an UnsupportedProtocol rejection gives unsupported_protocol,
                // and any other rejection gives invalid_configuration.
                if (storeResult.Status is TunnelConfigurationStoreStatus.Conflict or
                    TunnelConfigurationStoreStatus.Rejected)
                    receipt = receipt with
                    {
                        State = "rejected",
                        Revision = null,
                        ReasonCode = storeResult.Status == TunnelConfigurationStoreStatus.Conflict
                            ? storeResult.ConflictReason.GetValueOrDefault() == TunnelConfigurationConflictReason.Revision
                                ? "revision_conflict"
                                : "command_conflict"
                            : storeResult.RejectionReason.GetValueOrDefault() == TunnelConfigurationRejectionReason.UnsupportedProtocol
                                ? "unsupported_protocol"
                                : "invalid_configuration"
                    };
                // A replacement is attempted only for a fresh store whose revision differs from
                // the launch revision; otherwise the receipt stays as read.
                if (storeResult.Status == TunnelConfigurationStoreStatus.Stored &&
                    receipt.State == "stored" && receipt.OriginalSessionId is not null &&
                    storeResult.Revision != _launchRevision)
                {
                    // Reloads from disk, and the spec must match both name and tunnel id; each
                    // miss below yields outcome_unknown carrying the stored revision.
                    var snapshot = ManagedTunnelSetLaunch.LoadWithPolicy(_store.Path, _store.Policy);
                    var spec = snapshot.Set.Tunnels.SingleOrDefault(x => x.Name == _name && x.TunnelId == _tunnelId);
                    var selected = spec is null ? null : snapshot.ForTunnel(spec);
                    if (selected is not null && selected.LaunchRevision == storeResult.Revision)
                    {
                        // The expected run id passed to the supervisor lets the replacement target
                        // only the run that the binding was checked against.
                        snapshot.Attach(selected, this);
                        var prepared = _supervisor.PrepareWorkReplacement(_name, command.CommandId,
                            binding.RunId, storeResult.Revision, _work(spec!, selected));
                        replacement = prepared.Operation;
                        if (prepared.Status == TunnelWorkReplacementPreparationStatus.Prepared &&
                            replacement is not null)
                        {
                            // Arming must succeed before the replacement is kept; if it fails, the
                            // finally block aborts it.
                            armed = _journal.ArmReconnect(command, storeResult.Revision,
                                _processId, binding.RunId);
                            if (armed)
                            {
                                Track(ObserveAsync(command, replacement));
                                // Re-read so the receipt reflects the armed reconnect.
                                receipt = _journal.ReadManaged(command);
                            }
                            else
                                receipt = new("unknown", storeResult.Revision,
                                    "outcome_unknown", null, null, null);
                        }
                        else
                            receipt = new("unknown", storeResult.Revision,
                                "outcome_unknown", null, null, null);
                    }
                    else
                        receipt = new("unknown", storeResult.Revision,
                            "outcome_unknown", null, null, null);
                }
            }
        }
        catch { receipt = new("unknown", receipt.Revision, "outcome_unknown", null, null, null); }
        finally
        {
            try
            {
                // Replies only when the semaphore was taken and no earlier reply was still
                // pending.
                if (attemptReply && entered) try
                {
                    _checkpoint?.Invoke("before-reply");
                    // The reply ends on caller cancellation, host shutdown or the budget,
                    // whichever comes first.
                    using var replyCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                        callerToken, _hostToken);
                    replyCancellation.CancelAfter(_replyBudget);
                    var currentReply = reply(receipt, replyCancellation.Token);
                    // Stored before awaiting, so a reply that outlives the budget still blocks
                    // replies to later commands until it completes.
                    _replyTail = currentReply;
                    Track(currentReply);
                    // WaitAsync stops waiting on cancellation, but the reply task keeps running
                    // and stays tracked.
                    await currentReply.WaitAsync(replyCancellation.Token).ConfigureAwait(false);
                    _checkpoint?.Invoke("after-reply");
                }
                catch { }
            }
            finally
            {
                // Runs after the reply attempt, so the receipt is sent before old work drains; an
                // unarmed replacement is aborted instead.
                if (replacement is not null)
                {
                    if (armed) replacement.BeginDrain(); else replacement.AbortBeforeDrain();
                    _checkpoint?.Invoke("after-activation");
                }
                // Released last, so the next command only sees the runner after this activation.
                if (entered) _serial.Release();
            }
        }
        return receipt;
    }

    /// <summary>
    /// Records the replacement outcome, then re-checks the last forwarding observation against the
    /// new runner state; a Started outcome also gets a retirement observer.
    /// </summary>
    private async Task ObserveAsync(RemoteConfigurationCommand command, TunnelWorkReplacement replacement)
    {
        var outcome = await replacement.Completion.ConfigureAwait(false);
        _checkpoint?.Invoke("before-replacement-observation");
        _journal.ObserveReplacement(command, _processId, replacement.ExpectedRunId, outcome, replacement.NewRunId);
        _checkpoint?.Invoke("after-replacement-observation");
        ManagedForwardingReady? observation;
        lock (_readyGate) observation = _lastForwardingObservation;
        if (observation is not null) await ObserveForwardingAsync(observation).ConfigureAwait(false);
        _checkpoint?.Invoke("after-forwarding-recheck");
        if (outcome == TunnelWorkReplacementOutcome.Started)
            Track(ObserveRetirementAsync(command, replacement));
    }

    private async Task ObserveRetirementAsync(RemoteConfigurationCommand command,
        TunnelWorkReplacement replacement)
    {
        // A null retirement records nothing.
        var retirement = await replacement.StartedRunRetirement.ConfigureAwait(false);
        if (retirement is not null)
            _journal.ObserveRetirement(command, _processId, retirement);
    }

    /// <summary>
    /// Reading Exception marks a fault as observed; the entry is removed when the task finishes.
    /// </summary>
    private void Track(Task task)
    {
        lock (_tasksGate) _observations.Add(task);
        task.ContinueWith(done =>
        {
            if (done.IsFaulted) _ = done.Exception;
            lock (_tasksGate) _observations.Remove(done);
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Entering and leaving the semaphore waits for any running dispatch, and the loop repeats
    /// because observers can add further tasks, such as retirement observers, while being awaited.
    /// </summary>
    internal async Task WhenQuiescentAsync()
    {
        await _serial.WaitAsync().ConfigureAwait(false);
        _serial.Release();
        while (true)
        {
            Task[] tasks;
            lock (_tasksGate) tasks = _observations.ToArray();
            if (tasks.Length == 0) return;
            try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
            lock (_tasksGate)
                foreach (var task in tasks)
                    if (task.IsCompleted) _observations.Remove(task);
        }
    }

    /// <summary>
    /// Waits at most 5 seconds for the tasks tracked at this moment; tasks added later are not
    /// awaited, and failures are ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true; _readySubscription?.Dispose();
        Task[] tasks; lock (_tasksGate) tasks = _observations.ToArray();
        try { await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); } catch { }
    }
}
