/*
 * Keeps one named tunnel able to restart after the server stops it. It subscribes to
 * StopRequested, and once the dispatcher completes that request as applied or already-in-state it
 * starts a single background loop. Each round sleeps a jittered interval, checks that the
 * supervisor still holds the stopped runner, then asks the server through the injected poll
 * delegate. A running answer becomes a StartRequested for the dispatcher, or a direct supervisor
 * start when no dispatcher subscribes and no version is required. A versioned stop is published as
 * an IntentVersionSnapshot, and a permanent refusal abandons the hold. Dispose unsubscribes and
 * cancels the loop, and no new run can begin after it.
 */
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Identity;

namespace Tunnel.ClientCore.Supervision;

/// <summary>
/// A server-directed start for a stopped tunnel: the questioning half of the
/// restart through the dispatcher.
/// </summary>
/// <remarks>
/// The dispatcher answers a control command while a tunnel is RUNNING; once a stop has been
/// acknowledged nothing else asks whether the tunnel should run again. This poller is that
/// question — bound to one tunnel, it begins when a stop is applied, asks on a capped interval
/// while the stopped runner is held, and the moment the answer grants a start it starts the
/// tunnel WITH THE SAME ID AND ADDRESS the stop acknowledged. The start goes through the
/// dispatcher's <see cref="StartRequested"/>, or <see cref="TunnelSupervisor.StartTunnel"/> where
/// no dispatcher serves, and nothing else.
/// </remarks>
public sealed class StoppedTunnelIntentPoller : IDisposable
{
    /// <summary>The capped wait between asks.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    /// <summary>+-5s jitter around the interval, decorrelating a fleet.</summary>
    public static readonly TimeSpan Jitter = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The poller's OWN bound on one intent ask. A stopped tunnel has no connect attempt to bound
    /// it, but an unbounded await on a question with no answer is still a hang.
    /// </summary>
    public static readonly TimeSpan PollBound = TimeSpan.FromSeconds(15);

    private readonly TunnelSupervisor _supervisor;
    private readonly IEventBus _eventBus;
    private readonly string _tunnelName;
    /// <summary>
    /// Asks the server for the tunnel's intent, given the tunnel id and the per-ask bound; the loop
    /// calls it only while the stopped runner is held by intent.
    /// </summary>
    private readonly Func<Guid, TimeSpan, CancellationToken, Task<IntentPollAnswer>> _poll;
    private readonly IAutoTunnelIdentity? _leaseHolder;
    /// <summary>
    /// Receives every operator-facing message: outcome changes, start results and the message that
    /// ends the loop on failure.
    /// </summary>
    private readonly Action<string> _notify;
    /// <summary>
    /// Injectable delay and wait-length source; by default these are Task.Delay and the jittered
    /// NextWait.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task> _sleep;
    private readonly Func<TimeSpan> _nextWait;
    /// <summary>
    /// Linked to the host token, so either host shutdown or Dispose cancels the running loop
    /// through the same token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime;
    private readonly IDisposable _subscription;
    /// <summary>
    /// Guards _disposed and _polling together, so a disposal and the start of a new poll run cannot
    /// interleave.
    /// </summary>
    private readonly object _gate = new();
    private bool _disposed;
    private Task _polling = Task.CompletedTask;
    /// <summary>
    /// Set by any versioned answer or any stop that requires a version, and never reset, so from
    /// then on every start must go through the dispatcher carrying a positive version.
    /// </summary>
    private volatile bool _versionRequired;

    public StoppedTunnelIntentPoller(
        TunnelSupervisor supervisor,
        string tunnelName,
        IEventBus eventBus,
        Func<Guid, TimeSpan, CancellationToken, Task<IntentPollAnswer>> poll,
        IAutoTunnelIdentity? leaseHolder,
        Action<string> notify,
        CancellationToken hostToken,
        Func<TimeSpan, CancellationToken, Task>? sleep = null,
        Func<TimeSpan>? nextWait = null)
    {
        _supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
        ArgumentNullException.ThrowIfNull(eventBus);
        _eventBus = eventBus;
        _tunnelName = string.IsNullOrWhiteSpace(tunnelName)
            ? throw new ArgumentException("A poller must be bound to a tunnel name.", nameof(tunnelName))
            : tunnelName.Trim();
        _poll = poll ?? throw new ArgumentNullException(nameof(poll));
        _leaseHolder = leaseHolder; // declared before each ask, not only between runners
        _notify = notify ?? throw new ArgumentNullException(nameof(notify));
        _sleep = sleep ?? ((wait, token) => Task.Delay(wait, token));
        _nextWait = nextWait ?? NextWait;
        _lifetime = CancellationTokenSource.CreateLinkedTokenSource(hostToken);
        // Subscribed from construction onward; a stop published before this line is never seen, so
        // no poll starts for it.
        _subscription = eventBus.Subscribe<StopRequested>(OnStopRequested);
    }

    public string TunnelName => _tunnelName;

    /// <summary>The current polling run (or <see cref="Task.CompletedTask"/>) - awaited by tests to
    /// prove what runs without making them wait out the interval.</summary>
    public Task Polling { get { lock (_gate) return _polling; } }

    private async Task PollWhileHeldAsync(Guid tunnelId, Guid licenseId, CancellationToken cancellationToken)
    {
        // Starts as null so the first answer is always announced; after that, only a changed
        // outcome is.
        IntentPollOutcome? lastOutcome = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The loop waits before its first ask as well, so with the defaults the first
                // question comes 25 to 35 seconds after the stop was acknowledged.
                await WaitDeclaringAsync(_nextWait(), cancellationToken).ConfigureAwait(false);

                // Looked up again every round, because the runner can be replaced or removed while
                // the loop sleeps.
                var runner = _supervisor.FindRunner(_tunnelName);
                if (runner is null)
                {
                    return; // the server de-assigned the tunnel while it was stopped: nothing to hold
                }
                if (!runner.IsHeldByIntent)
                {
                    // Anything else BUILT the stopped runner before this poller got a chance
                    // to claim the hold. While that runner is still stopped and
                    // live, keep asking; otherwise there is nothing left to hold.
                    if (runner.Desired == TunnelDesiredState.Stopped && !runner.Completion.IsCompleted)
                    {
                        continue;
                    }
                    return;
                }

                // The bounded ask can outlast the 15s a lease survives on the server, so
                // the holder declares for the period it is about to block on.
                LeaseDeclaringWait.Before(_leaseHolder, PollBound);
                // An exception thrown by the ask ends the whole loop through the general catch
                // below, not just this round.
                var answer = await _poll(tunnelId, PollBound, cancellationToken).ConfigureAwait(false);
                if (answer.VersionedIntentGranted)
                {
                    _versionRequired = true;
                }
                if (answer.Outcome != lastOutcome)
                {
                    lastOutcome = answer.Outcome;
                    _notify(Describe(answer));
                }

                // NotStated, QuotaExceeded, Refused, Unreachable and an unversioned Stopped match
                // no case, so the loop simply sleeps and asks again.
                switch (answer.Outcome)
                {
                    // The dispatcher route is taken whenever a dispatcher subscribes or a version
                    // is involved. Only an unversioned answer with no dispatcher falls back to
                    // StartTunnel. If a version is required but no dispatcher subscribes, the
                    // start reports SupervisorNotRunning and the tunnel stays stopped until a
                    // later round.
                    case IntentPollOutcome.Running:
                        // Same dispatcher path a control command takes: same-tunnel precondition,
                        // same reconnect, not a fresh registration.
                        var start = _eventBus.GetSubscriberCount<StartRequested>() > 0 ||
                                    answer.VersionedIntentGranted || _versionRequired
                            ? await StartThroughDispatcherAsync(tunnelId, licenseId, answer, cancellationToken)
                                .ConfigureAwait(false)
                            : _supervisor.StartTunnel(_tunnelName);
                        // AlreadyInState counts as success because the tunnel ends up running
                        // either way, so the loop stops.
                        if (start is TunnelControlOutcome.Applied or TunnelControlOutcome.AlreadyInState)
                        {
                            _notify($"[{_tunnelName}] started from the server - reconnecting with the same tunnel and address");
                            return;
                        }
                        _notify($"[{_tunnelName}] the server wants it running, but it could not be started ({start}) - still stopped");
                        // Clearing it means the next answer is announced even if its outcome has
                        // not changed.
                        lastOutcome = null; // re-announce the next time the state changes
                        break;

                    // Only versioned contexts reach here; an unversioned Stopped answer falls out
                    // of the switch.
                    case IntentPollOutcome.Stopped when answer.VersionedIntentGranted || _versionRequired:
                        // Record the server's versioned stop, so a later start has to carry a
                        // version at least as new as this one.
                        if (answer.IntentVersion is not > 0L)
                        {
                            // A missing, zero or negative version cannot be recorded, so this
                            // round records nothing and keeps polling.
                            break;
                        }
                        var versionSnapshot = new IntentVersionSnapshot
                        {
                            TunnelId = tunnelId,
                            LicenseId = licenseId,
                            IntentVersion = answer.IntentVersion.Value,
                            DesiredState = "stopped"
                        };
                        // The dispatcher's versions check decides whether the snapshot is kept.
                        // Its accept or reject result is ignored here; only the wait for it
                        // matters.
                        _eventBus.Publish(versionSnapshot);
                        // The wait is bounded by PollBound. If nothing observes the snapshot in
                        // time, the TimeoutException ends the loop through the general catch.
                        _ = await versionSnapshot.Observed.WaitAsync(PollBound, cancellationToken)
                            .ConfigureAwait(false);
                        break;

                    // After abandoning the hold the method returns, so no further asks are made
                    // for this tunnel.
                    case IntentPollOutcome.PermanentlyRefused:
                        // A stopped tunnel has no runner to surface a status on; the hold it owns is
                        // the only thing that could restart it, and the server has said never.
                        _supervisor.AbandonHold(_tunnelName,
                            new InvalidOperationException($"licence refused while the tunnel was stopped: {answer.Detail}"));
                        return;
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Host is stopping: the loop was cancelled by design, not a failure.
        }
        catch (Exception ex)
        {
            // Loud rather than silent: a poller that dies leaves the tunnel
            // stopped with nothing retrying or telling the operator why, and the composition root
            // observes this task so an unhandled throw would be swallowed there.
            _notify($"[{_tunnelName}] polling for a server start failed ({ex.Message}) - restart the client to bring the tunnel back");
        }
    }

    /// <summary>
    /// Start a stopped tunnel at the server's word by publishing the SAME StartRequested the
    /// dispatcher serves running tunnels. The supervisor's same-tunnel precondition and
    /// reconnect-preserve-identity apply unchanged; this poller keeps no second lifecycle path.
    /// </summary>
    private async Task<TunnelControlOutcome> StartThroughDispatcherAsync(
        Guid tunnelId, Guid licenseId, IntentPollAnswer answer, CancellationToken cancellationToken)
    {
        // This is the same sticky rule the loop uses: a versioned answer now, or any earlier one,
        // requires the request to carry a version.
        var requireVersion = answer.VersionedIntentGranted || _versionRequired;
        if (requireVersion && answer.IntentVersion is not > 0L)
        {
            // For example, a versioned context with a null or zero IntentVersion reports "not
            // started" without publishing anything, and the loop asks again next round.
            return TunnelControlOutcome.SupervisorNotRunning;
        }

        // Without a dispatcher there is nobody to answer the request; report that instead of
        // waiting out the bound.
        if (_eventBus.GetSubscriberCount<StartRequested>() == 0)
        {
            return TunnelControlOutcome.SupervisorNotRunning;
        }

        // Each attempt gets a new CommandId, so a retry after a failed start is a distinct
        // command, with the ids of the acknowledged stop.
        var request = new StartRequested
        {
            CommandId = Guid.NewGuid(),
            TunnelId = tunnelId,
            LicenseId = licenseId,
            IntentVersion = answer.IntentVersion,
            RequireIntentVersion = requireVersion,
            IssuedBy = "reconcile"
        };
        _eventBus.Publish(request);
        // The dispatcher completes Dispatched after its versions check and its start. A stale
        // version comes back as a rejected result, and a missing reply within PollBound throws
        // TimeoutException.
        var outcome = await request.Dispatched.WaitAsync(PollBound, cancellationToken).ConfigureAwait(false);

        // Map the dispatcher's answer back; anything but applied or already-in-state counts as
        // not started.
        return outcome.Result switch
        {
            "applied" => TunnelControlOutcome.Applied,
            "already-in-state" => TunnelControlOutcome.AlreadyInState,
            _ => TunnelControlOutcome.SupervisorNotRunning
        };
    }

    // Declare before the lease can die.
    private Task WaitDeclaringAsync(TimeSpan wait, CancellationToken cancellationToken)
    {
        // The lease is declared for the full wait before it begins, just as the ask declares for
        // PollBound.
        LeaseDeclaringWait.Before(_leaseHolder, wait);
        return _sleep(wait, cancellationToken);
    }

    private Task OnStopRequested(StopRequested request)
    {
        // The requirement is recorded at once, before the dispatcher answers, so even a stop the
        // dispatcher rejects makes later starts versioned.
        if (request.RequireIntentVersion)
        {
            _versionRequired = true;
        }
        // Polling begins only once Dispatched completes as applied or already-in-state. A faulted
        // or cancelled Dispatched skips the continuation, and a rejected stop starts no poll.
        _ = request.Dispatched.ContinueWith(
            task =>
            {
                var status = task.Result.Result;
                if (status is "applied" or "already-in-state")
                {
                    BeginPolling(request.TunnelId, request.LicenseId);
                }
            },
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnRanToCompletion,
            TaskScheduler.Default);
        // This handler does not await Dispatched, so it never blocks on the dispatcher whose
        // answer it depends on.
        return Task.CompletedTask;
    }

    private void BeginPolling(Guid tunnelId, Guid licenseId)
    {
        // Without a tunnel id there is nothing to ask the server about, so no run starts.
        if (tunnelId == Guid.Empty)
        {
            _notify($"[{_tunnelName}] stopped without a tunnel id - it cannot be started from the server in this process; restart the client to bring it back");
            return;
        }
        lock (_gate)
        {
            if (_disposed || !_polling.IsCompleted)
            {
                return; // a backstop and a control command both land here; one poll is enough
            }
            // The run uses the ids of the acknowledged stop, so any restart targets that same
            // tunnel and licence pair. It runs synchronously only up to its first sleep, which
            // keeps the lock short.
            _polling = PollWhileHeldAsync(tunnelId, licenseId, _lifetime.Token);
        }
    }

    /// <summary>
    /// The interval shown in messages is the nominal 30s; the real waits vary within the jitter.
    /// </summary>
    private string Describe(IntentPollAnswer answer) => answer.Outcome switch
    {
        IntentPollOutcome.Running => $"[{_tunnelName}] the server wants this tunnel running",
        IntentPollOutcome.Stopped => $"[{_tunnelName}] stopped on the server - waiting for a start",
        IntentPollOutcome.NotStated => $"[{_tunnelName}] the server did not state a desired state - still stopped, asking again every ~{(Interval).TotalSeconds:0}s",
        IntentPollOutcome.QuotaExceeded => $"[{_tunnelName}] daily quota exhausted - staying stopped, asking again every ~{(Interval).TotalSeconds:0}s",
        IntentPollOutcome.Refused => $"[{_tunnelName}] the licence was refused ({answer.Detail}) - staying stopped, asking again every ~{(Interval).TotalSeconds:0}s",
        IntentPollOutcome.PermanentlyRefused => $"[{_tunnelName}] the licence was refused for good ({answer.Detail}) - this tunnel will not start again",
        IntentPollOutcome.Unreachable => $"[{_tunnelName}] cannot reach the server to ask for a start ({answer.Detail}) - still stopped, retrying",
        _ => $"[{_tunnelName}] unrecognised answer {answer.Outcome} - still stopped"
    };

    /// <summary>
    /// NextDouble gives a value in [0,1), which is mapped to [-1,1) and scaled by 5000ms. For
    /// example, 0.75 becomes 0.5 and adds 2500ms, giving 32.5s; the range is 25s up to just under
    /// 35s.
    /// </summary>
    private static TimeSpan NextWait() =>
        Interval + TimeSpan.FromMilliseconds((System.Random.Shared.NextDouble() * 2 - 1) * Jitter.TotalMilliseconds);

    public void Dispose()
    {
        lock (_gate)
        {
            // _disposed is set under the same gate that BeginPolling checks, so no run can start
            // after this point.
            if (_disposed)
            {
                return;
            }
            _disposed = true;
        }
        // Before the poll ends: the supervisor is taking this tunnel away, and a poll answer
        // resolving a Start after that would bring it back against its own shutdown.
        _subscription.Dispose();
        // Cancelling makes an in-flight sleep or ask throw OperationCanceledException, which the
        // loop treats as a normal end.
        try { _lifetime.Cancel(); } catch (ObjectDisposedException) { }
        _lifetime.Dispose();
    }
}
