namespace Tunnel.ClientCore.Supervision;

/// <summary>Outcome of a local control command.</summary>
public enum TunnelControlOutcome
{
  /// <summary>The command changed the tunnel's desired state.</summary>
  Applied,

  /// <summary>The tunnel's desired state already matched the command.</summary>
  AlreadyInState,

  /// <summary>No supervised tunnel handles the id.</summary>
  UnknownTunnel,

  /// <summary>No supervisor is running to apply the command.</summary>
  SupervisorNotRunning
}
