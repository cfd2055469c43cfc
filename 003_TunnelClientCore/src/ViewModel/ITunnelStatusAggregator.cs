using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Reconnect;
using Tunnel.ClientCore.StateMachine;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.ViewModel;

/// <summary>
/// Aggregates tunnel status from various services.
/// Provides a single source of truth for UI displays.
/// </summary>
public interface ITunnelStatusAggregator
{
  /// <summary>
  /// Get current status snapshot.
  /// </summary>
  TunnelStatusSnapshot GetSnapshot();

  /// <summary>
  /// Start aggregating status updates.
  /// </summary>
  void Start();

  /// <summary>
  /// Stop aggregating.
  /// </summary>
  void Stop();
}
