namespace Tunnel.ClientCore.Supervision;

/// <summary>The answer to a request to replace a runner's work.</summary>
public enum TunnelWorkReplacementPreparationStatus
{
  /// <summary>A new replacement was prepared.</summary>
  Prepared,

  /// <summary>The same replacement is already in flight and is handed back.</summary>
  Existing,

  /// <summary>A different replacement is in flight.</summary>
  Busy,

  /// <summary>The runner is not on the expected run.</summary>
  WrongRun,

  /// <summary>The runner (or the supervisor) is not running.</summary>
  NotRunning,

  /// <summary>No runner has that name.</summary>
  UnknownTunnel
}
