namespace Tunnel.ClientCore.Events;

/// <summary>
/// The dispatcher's single outcome for a control command.
/// </summary>
/// <param name="Result"><c>applied</c> | <c>already-in-state</c> | <c>rejected</c> | <c>unsupported</c>.</param>
/// <param name="State">The tunnel state at settle time.</param>
/// <param name="Reason">Optional cause for a <c>rejected</c> or <c>unsupported</c> result.</param>
public sealed record ControlDispatchOutcome(string Result, string State, string? Reason = null)
{
    public static ControlDispatchOutcome Applied(string state) => new("applied", state, null);

    public static ControlDispatchOutcome AlreadyInState(string state) => new("already-in-state", state, null);

    public static ControlDispatchOutcome Rejected(string state, string reason) => new("rejected", state, reason);

    public static ControlDispatchOutcome Unsupported(string state, string reason) => new("unsupported", state, reason);
}
