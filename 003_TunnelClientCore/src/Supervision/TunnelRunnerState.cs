namespace Tunnel.ClientCore.Supervision;

/// <summary>Runner lifecycle state.</summary>
public enum TunnelRunnerState
{
  /// <summary>Runner created but the tunnel has not started yet.</summary>
  Pending,

  /// <summary>Runner is connecting or connected.</summary>
  Running,

  /// <summary>Runner is in its reconnect back-off loop.</summary>
  Reconnecting,

  /// <summary>Runner stopped cleanly (shutdown or user stop).</summary>
  Stopped,

  /// <summary>Runner ended with a fatal error before shutdown was requested.</summary>
  Faulted
}

/// <summary>Why a runner's tunnel call ended.</summary>
public enum TunnelRunnerEndReason
{
  /// <summary>The tunnel call has not ended.</summary>
  NotEnded,

  /// <summary>The CLI shutdown cancel reached the runner.</summary>
  Shutdown,

  /// <summary>A wanted-presence answer declared the tunnel's intent Stopped:
  /// the tunnel ended and stays down until a Running signal.</summary>
  StoppedByIntent,

  /// <summary>Server rejection or unexpected exception.</summary>
  Faulted,

  /// <summary>Single-tunnel work loop returned (wizard completion, remote stop).</summary>
  WorkCompleted,

  /// <summary>The work returned without a stop being asked for (the same value as
  /// <see cref="WorkCompleted"/>).</summary>
  UnexpectedExit = WorkCompleted
}
