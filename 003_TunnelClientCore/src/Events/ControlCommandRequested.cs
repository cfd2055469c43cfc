namespace Tunnel.ClientCore.Events;

/// <summary>
/// An operator-issued control command (start / stop) for a tunnel. The dispatcher settles
/// the command exactly once through <see cref="Complete"/>; the issuer awaits
/// <see cref="Dispatched"/> for the outcome.
/// </summary>
public abstract record ControlCommandRequested : TunnelEvent
{
    private readonly TaskCompletionSource<ControlDispatchOutcome> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Operator-assigned command id.</summary>
    public required Guid CommandId { get; init; }

    /// <summary>The targeted tunnel.</summary>
    public required Guid TunnelId { get; init; }

    /// <summary>The license the command is routed under.</summary>
    public required Guid LicenseId { get; init; }

    /// <summary>The operator who issued the command.</summary>
    public string? IssuedBy { get; init; }

    /// <summary>Optional operator reason.</summary>
    public string? Reason { get; init; }

    /// <summary>The time by which the command must be settled.</summary>
    public DateTimeOffset DeadlineUtc { get; init; }

    /// <summary>
    /// The intent version the command carries; null when the server sent none.
    /// </summary>
    public long? IntentVersion { get; init; }

    /// <summary>
    /// Whether the session granted versioned intent, so a command without a positive
    /// <see cref="IntentVersion"/> must not be applied.
    /// </summary>
    public bool RequireIntentVersion { get; init; }

    /// <summary>
    /// The dispatcher's single outcome for this command.
    /// </summary>
    public Task<ControlDispatchOutcome> Dispatched => _completion.Task;

    /// <summary>
    /// Settles the dispatch outcome — the one and only completion of this command's
    /// <see cref="Dispatched"/> task; returns <c>false</c> if it was already completed.
    /// </summary>
    public bool Complete(ControlDispatchOutcome outcome) => _completion.TrySetResult(outcome);
}
