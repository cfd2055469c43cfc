using Tunnel.ClientCore.Supervision;

namespace Tunnel.ClientCore.Health;

/// <summary>
/// Multi-tunnel readiness for the <c>/health/ready</c> endpoint: true only when the
/// supervised set is non-empty and every tunnel is <c>Running</c>. In single-tunnel mode
/// (<see cref="IsMultiTunnel"/> false) the endpoint keeps the tunnel-state rule.
/// </summary>
public interface IMultiTunnelReadiness
{
  /// <summary>True when the configuration names tunnel entries (supervised multi-tunnel).</summary>
  bool IsMultiTunnel { get; }

  /// <summary>True iff multi-tunnel and every supervised tunnel is Running.</summary>
  bool AllReady { get; }

  /// <summary>Immutable per-tunnel view — feeds the readiness detail (never secrets).</summary>
  IReadOnlyList<TunnelStatus> Snapshot();
}
