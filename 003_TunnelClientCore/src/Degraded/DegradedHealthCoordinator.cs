using System.Collections.Concurrent;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.StateMachine;

namespace Tunnel.ClientCore.Degraded;

/// <summary>
/// Joins the degraded concerns (pool health, request stalls, data-plane probe) into the one
/// <see cref="TunnelState.Degraded"/> state: a connected tunnel turns Degraded while any
/// concern is tripped and returns to Connected once all have cleared.
/// </summary>
public sealed class DegradedHealthCoordinator
{
    private readonly ITunnelStateMachine _stateMachine;
    private readonly ConcurrentDictionary<string, string> _tripped = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public DegradedHealthCoordinator(ITunnelStateMachine stateMachine)
    {
        _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
    }

    public void Trip(string concern, string reason)
    {
        lock (_gate)
        {
            _tripped[concern] = reason;
            if (_stateMachine.CurrentState == TunnelState.Connected)
            {
                _stateMachine.TransitionTo(TunnelState.Degraded, $"{concern}: {reason}");
            }
        }
    }

    public void Clear(string concern)
    {
        lock (_gate)
        {
            if (_tripped.TryRemove(concern, out _) && _tripped.IsEmpty
                && _stateMachine.CurrentState == TunnelState.Degraded)
            {
                _stateMachine.TransitionTo(TunnelState.Connected, $"{concern} recovered");
            }
        }
    }
}
