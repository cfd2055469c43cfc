/*
 * Carries one intent-poll result: the outcome, optional detail, an optional intent version, and
 * whether the answer was versioned, which makes later starts versioned.
 */
namespace Tunnel.ClientCore.Supervision;

public sealed record IntentPollAnswer(IntentPollOutcome Outcome, string? Detail = null)
{
    public long? IntentVersion { get; init; }

    // The VERSIONED answer - {tunnelId,desiredState,state:{runtime:"not-running"},
    // intentVersion} - accepted but UNGUARDED: it names no command id, so it proves a start is
    // wanted but validates no dispatcher delivery and never authorises a hold.
    public bool VersionedIntentGranted { get; init; }
}
