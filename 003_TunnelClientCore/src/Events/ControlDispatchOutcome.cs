/*
 * Records the result token, the state reached and an optional reason after a control frame is
 * applied, built through four factory methods.
 */
namespace Tunnel.ClientCore.Events;

/// <summary>
/// What actually happened when the data plane applied a control frame, as distinct from
/// whether it could be delivered.
///
/// "applied" means the container actually transitioned; "already-in-state" is an idempotent
/// no-op. "rejected" and "unsupported" mean the data plane refused or couldn't act.
///
/// Result is a plain string token rather than an enum.
/// </summary>
/// <param name="Result"><c>applied</c> | <c>already-in-state</c> | <c>rejected</c> | <c>unsupported</c>.</param>
/// <param name="State">The tunnel state at settle time.</param>
/// <param name="Reason">Optional cause for a <c>rejected</c> or <c>unsupported</c> result.</param>
public sealed record ControlDispatchOutcome(string Result, string State, string? Reason = null)
{
	public static ControlDispatchOutcome Applied(string state) => new("applied", state);
	public static ControlDispatchOutcome AlreadyInState(string state) => new("already-in-state", state);
	/// <summary>
	/// Rejected and Unsupported always carry a reason, while Applied and AlreadyInState leave
	/// Reason null, so Result holds one of these four tokens.
	/// </summary>
	public static ControlDispatchOutcome Rejected(string state, string reason) => new("rejected", state, reason);
	public static ControlDispatchOutcome Unsupported(string state, string reason) => new("unsupported", state, reason);
}
