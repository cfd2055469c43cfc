/*
 * Keeps a process-wide record of when each claimed tunnel was first refused while held, so
 * repeated reclaim attempts can tell whether they are still inside the retry window.
 */
using System;
using System.Collections.Concurrent;
using Tunnel.ClientCore.Exceptions;

namespace Tunnel.ClientCore.Handshake;

/// <summary>
/// Bounds the held-tunnel reclaim retry per claimed TunnelId.
///
/// The time of the first refusal is recorded per claimed TunnelId and is
/// dropped on a successful reclaim or once the bound is crossed. The
/// <see cref="TunnelHeldException"/> built for each refusal carries whether
/// the retry is still within the bound. State is static so it persists
/// across the per-attempt rebuilds of the process's services.
/// </summary>
internal static class HeldTunnelRetry
{
    internal static readonly TimeSpan HeldTunnelRetryBound = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Concurrent, because refusals and acceptances may arrive from different attempts at once.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, DateTimeOffset> FirstRefusedAt = new();

    /// <summary>
    /// The clock the bound is checked against. Real time in production;
    /// replaceable in tests.
    /// </summary>
    internal static TimeProvider Time { get; set; } = TimeProvider.System;

    /// <summary>
    /// Records a refusal for the claimed TunnelId and builds the exception to
    /// throw, flagged with whether the retry is still within the bound.
    /// </summary>
    internal static TunnelHeldException OnRefused(Guid? claimedTunnelId)
    {
        // A missing claim uses the Guid.Empty key, so every refusal without a claim shares one
        // window.
        var key = claimedTunnelId ?? Guid.Empty;
        var now = Time.GetUtcNow();
        // GetOrAdd keeps the first time, so later refusals do not extend the window: a first
        // refusal at t=0 is within the bound at t=119 and expires at t=120, because the check is
        // inclusive.
        var firstRefusedAt = FirstRefusedAt.GetOrAdd(key, now);
        var expired = now - firstRefusedAt >= HeldTunnelRetryBound;
        if (expired)
        {
            // Removing the entry means the next refusal, say at t=121, starts a fresh 120 s
            // window.
            FirstRefusedAt.TryRemove(key, out _);
        }

        return new TunnelHeldException(claimedTunnelId, !expired, HeldTunnelRetryBound);
    }

    /// <summary>
    /// A successful reclaim clears the window, so a later refusal starts counting from zero.
    /// </summary>
    internal static void OnAccepted(Guid tunnelId) => FirstRefusedAt.TryRemove(tunnelId, out _);

    internal static void ResetForTests()
    {
        FirstRefusedAt.Clear();
        // The clock is restored as well, so a test's replacement clock does not leak into the next
        // test.
        Time = TimeProvider.System;
    }
}
