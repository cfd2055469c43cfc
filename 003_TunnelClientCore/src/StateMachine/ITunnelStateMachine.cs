using Tunnel.ClientCore.Events;

namespace Tunnel.ClientCore.StateMachine;

/// <summary>
/// Explicit tunnel state machine — <see cref="TunnelState"/> plus per-tunnel session mode.
/// </summary>
public interface ITunnelStateMachine
{
  TunnelState CurrentState { get; }
  SessionMode CurrentSessionMode { get; }

  bool TransitionTo(TunnelState newState, string? reason = null);

  /// <summary>Whether a transition to <paramref name="targetState"/> is allowed.</summary>
  bool CanTransitionTo(TunnelState targetState);

  /// <summary>Set the per-tunnel session mode (none / wizard / HTTP / TCP).</summary>
  void SetSessionMode(SessionMode newMode, string? reason = null);

  /// <summary>Reset state and session mode.</summary>
  void Reset();
}

/// <summary>
/// Per-tunnel session mode, set independently by each supervised tunnel.
/// </summary>
public enum SessionMode
{
  /// <summary>No session yet.</summary>
  None,

  /// <summary>Setup wizard active.</summary>
  Wizard,

  /// <summary>Running as an HTTP tunnel.</summary>
  Http,

  /// <summary>Running as a TCP tunnel.</summary>
  Tcp
}
