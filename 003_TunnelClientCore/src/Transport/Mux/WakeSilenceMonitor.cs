namespace Tunnel.ClientCore.Transport.Mux;

/// <summary>
/// Judges the mux uplink's silence after a system wake. The switch snapshot is the monotonic
/// time (ms) at which the wake was observed; an uplink that signed in after it, or within one
/// interval before it, is fresh and its silence says nothing yet. Otherwise a silence longer
/// than the threshold runs the callback, which decides the teardown.
/// </summary>
public sealed class WakeSilenceMonitor(
    long switchSnapshotMilliseconds,
    double intervalMilliseconds,
    Func<TimeSpan> silence,
    long signInAcceptedAtMilliseconds,
    Action onSilence,
    double thresholdMilliseconds)
{
    /// <summary>Checks the silence once and runs the callback when it is past the threshold.</summary>
    public void CheckOnce()
    {
        // Never signed in: there is no uplink to judge.
        if (signInAcceptedAtMilliseconds <= 0)
        {
            return;
        }

        if (signInAcceptedAtMilliseconds + intervalMilliseconds > switchSnapshotMilliseconds)
        {
            return;
        }

        if (silence().TotalMilliseconds > thresholdMilliseconds)
        {
            onSilence();
        }
    }
}
