namespace Tunnel.ClientCore.Supervision;

/// <summary>Intents-file outcome at one tunnel's startup.</summary>
internal enum StartupIntent
{
  /// <summary>Missing or unparsed — start from the local config.</summary>
  Unreadable,

  /// <summary>Nothing recorded to reconcile toward — the same as <see cref="Unreadable"/>.</summary>
  Unknown = Unreadable,

  /// <summary>The tunnel's intent is running — start it.</summary>
  Running,

  /// <summary>Stopped — stays offered, does not run.</summary>
  Stopped
}
