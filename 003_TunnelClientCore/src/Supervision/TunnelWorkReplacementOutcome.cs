namespace Tunnel.ClientCore.Supervision;

/// <summary>How a work replacement ended.</summary>
public enum TunnelWorkReplacementOutcome
{
  /// <summary>The old run drained and the new work started.</summary>
  Started,

  /// <summary>The tunnel resumed on the new work: the same value as <see cref="Started"/>,
  /// under the name the journal records.</summary>
  Resumed = Started,

  /// <summary>Another replacement was in flight.</summary>
  Busy,

  /// <summary>The replacement failed; the old run's state is unknown.</summary>
  Failed,

  /// <summary>Aborted before the old run was touched.</summary>
  Aborted,

  /// <summary>A stop by intent won over the replacement.</summary>
  StoppedByIntent,

  /// <summary>The host is shutting down.</summary>
  HostStopping,

  /// <summary>The old run did not drain within the grace period.</summary>
  DrainTimedOut
}
