/*
 * Installs a WakeSilenceMonitor on the mux pool, feeding it a switch snapshot, a live silence
 * reading, the sign-in acceptance time and the silence threshold. Its callback rechecks silence
 * and, past the threshold, faults the shared _connectionFailedTcs with a TimeoutException.
 */
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Transport.Mux;

namespace Tunnel.ClientCore;

/// <summary>
/// Wake-from-sleep watcher: when the mux uplink has stayed silent longer than the pool's
/// silence threshold after a wake, the connection is failed with a timeout so the client
/// reconnects instead of waiting for dead-peer detection.
/// </summary>
public sealed partial class TunnelClient
{
    /// <summary>How often the monitor rechecks the uplink's silence after a wake.</summary>
    private const int intervalMilliseconds = 1000;

    /// <summary>The uplink pool of the running session, watched when the machine wakes.</summary>
    private MuxConnectionPool? _wakeWatchedPool;

    /// <summary>
    /// Wake signal handler: a session that slept through its heartbeats is checked for silence
    /// at once instead of waiting for dead-peer detection.
    /// </summary>
    private void OnSystemWakeUp()
    {
        if (_wakeWatchedPool is { } pool)
        {
            WatchSystemWakeForMuxSilenceIfNeeded(pool);
        }
    }

    private void WatchSystemWakeForMuxSilenceIfNeeded(MuxConnectionPool muxConnectionPool)
    {
        // On other platforms no monitor is installed.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            System.Console.Error.WriteLine("[WAKE] Not supported on this platform, wake detection disabled");
            return;
        }

        // A false result leaves no monitor; the warning goes to the event bus when present, else
        // to the console.
        if (!muxConnectionPool.ResetSilenceObservation())
        {
            const string message = "[WAKE] Wake/silence detection unavailable - the clock provider could not be captured";
            if (_eventBus != null)
                _eventBus.Publish(new LogMessageReceived { Level = "WARNING", Message = message });
            else
                ConsoleHelper.WriteLine(message);
            return;
        }
        muxConnectionPool.SilenceMonitor = new WakeSilenceMonitor(
            muxConnectionPool.GetSwitchSnapshot(),
            intervalMilliseconds,
            () => muxConnectionPool.SilenceDuration,
            muxConnectionPool.SignInAcceptedObservedAtMilliseconds,
            () =>
            {
                var silence = muxConnectionPool.SilenceDuration;
                // The comparison is strict: with a 30 s threshold, 30 s of silence is left alone
                // and 31 s forces the reconnect.
                if (silence <= muxConnectionPool.SilenceThreshold)
                    return;

                _eventBus?.Publish(new LogMessageReceived
                {
                    Level = "WARNING",
                    Message = $"[WAKE] Forcing reconnect — mux uplink silent {silence.TotalSeconds:F0}s after wake (threshold {muxConnectionPool.SilenceThreshold.TotalSeconds:F0}s)",
                });

                // TrySetException faults only a still-pending source, so repeat callbacks change
                // nothing, and a null source skips the call.
                _connectionFailedTcs?.TrySetException(new TimeoutException(
                    $"Wake-triggered teardown: mux uplink silent {silence.TotalSeconds:F0}s after wake"));
            },
            muxConnectionPool.SilenceThreshold.TotalMilliseconds);
        muxConnectionPool.SilenceMonitor.CheckOnce();
    }
}
