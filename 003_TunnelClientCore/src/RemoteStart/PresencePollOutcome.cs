namespace Tunnel.ClientCore.RemoteStart;

/// <summary>
/// Classified outcome of one presence poll —
/// rate-limit-aware: a busy server is pressure and slows the poller down, never
/// an automatic revoke.
/// </summary>
public enum PresencePollOutcome
{
  /// <summary>Definitive answer: started=true, or started=false with the licence
  /// active — presence stays, but the remote-stop cooldown is released.</summary>
  Answered,

  /// <summary>429 (wanted=false, ignored) — bounded reconnect debt.</summary>
  QuotaExceeded,

  /// <summary>409 inactive — the one terminal outcome: revoke the start capability
  /// and announce "licence no longer active".</summary>
  Refused,

  /// <summary>401/403 — the access scope is permanently refused: the poller stops
  /// for the session, never loops.</summary>
  PermanentlyRefused,

  /// <summary>503/transport — retry with backoff.</summary>
  Unreachable,

  /// <summary>429 (wanted=true) or 503 + Retry-After — honor the delay.</summary>
  SlowDown
}
