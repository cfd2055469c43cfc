using Tunnel.ClientCore.Events;

namespace Tunnel.ClientCore.StateMachine;

/// <summary>
/// The per-tunnel <see cref="ITunnelStateMachine"/>. Every accepted transition is published
/// as <see cref="TunnelStateChanged"/> on the tunnel's event bus, which is how the health
/// endpoint and the monitor learn the state.
/// </summary>
public sealed class TunnelStateMachine : ITunnelStateMachine
{
  private readonly object _gate = new();
  private readonly IEventBus? _eventBus;
  private TunnelState _state = TunnelState.Idle;
  private SessionMode _sessionMode = SessionMode.None;

  public TunnelStateMachine(IEventBus? eventBus = null)
  {
    _eventBus = eventBus;
  }

  public TunnelState CurrentState
  {
    get { lock (_gate) { return _state; } }
  }

  public SessionMode CurrentSessionMode
  {
    get { lock (_gate) { return _sessionMode; } }
  }

  public bool TransitionTo(TunnelState newState, string? reason = null)
  {
    TunnelState oldState;
    lock (_gate)
    {
      if (!Allowed(_state, newState))
      {
        return false;
      }

      oldState = _state;
      _state = newState;
    }

    _eventBus?.Publish(new TunnelStateChanged
    {
      OldState = oldState,
      NewState = newState,
      Reason = reason,
    });
    return true;
  }

  public bool CanTransitionTo(TunnelState targetState)
  {
    lock (_gate)
    {
      return Allowed(_state, targetState);
    }
  }

  public void SetSessionMode(SessionMode newMode, string? reason = null)
  {
    lock (_gate)
    {
      _sessionMode = newMode;
    }
  }

  public void Reset()
  {
    lock (_gate)
    {
      _state = TunnelState.Idle;
      _sessionMode = SessionMode.None;
    }
  }

  /// <summary>
  /// A state never transitions to itself, and a tunnel shutting down can only stop.
  /// </summary>
  private static bool Allowed(TunnelState from, TunnelState to) =>
    from != to && (from != TunnelState.ShuttingDown || to == TunnelState.Stopped);
}
