namespace Tunnel.ClientCore.Supervision;

/// <summary>
/// Outcome of one wanted-presence poll, reported per tunnel: the two
/// registration outcomes plus the signed intent the long-poll carries.
/// </summary>
public enum IntentPollOutcome
{
  /// <summary>Poll answered: the stored intent is Running — run.</summary>
  Running,

  /// <summary>Poll answered: the stored intent is Stopped — stop.</summary>
  Stopped,

  /// <summary>Poll answered but the signed body carried no intent — nothing changes, and the poll asks again.</summary>
  NotStated,

  /// <summary>429 (ignored kind): reconnect debt bound exhausted — slow down.</summary>
  QuotaExceeded,

  /// <summary>409 inactive: capability attempt terminal for the process.</summary>
  Refused,

  /// <summary>401/403: permanently refused — the poller stops for the session.</summary>
  PermanentlyRefused,

  /// <summary>503/transport: retry with backoff.</summary>
  Unreachable
}
