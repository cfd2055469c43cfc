namespace Tunnel.ClientCore.Supervision;

/// <summary>
/// Outcome of one wanted-presence poll, reported per tunnel (55.21): 55.20's two
/// registration outcomes plus the signed intent the long-poll carries.
/// </summary>
///
/// <remarks>
/// Spec coverage: specs/lifecycle-intents.md §3.3 outcome taxonomy;
/// specs/remote-start-tunnel.md §9.8 quota and refusal taxonomy.
/// </remarks>
public enum IntentPollOutcome
{
  /// <summary>Poll answered: the stored intent is Running — run.</summary>
  Running,

  /// <summary>Poll answered: the stored intent is Stopped — stop.</summary>
  Stopped,

  /// <summary>Poll answered but the signed body carried no intent — 55.4 applies.</summary>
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
