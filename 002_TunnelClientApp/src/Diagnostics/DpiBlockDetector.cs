using System.Net.Sockets;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Transport.Wss;

namespace Tunnel.ClientApp.Diagnostics;

/// <summary>
/// Pure classifier: given a primary connect-time exception and a probe hook,
/// decide whether the failure looks like a DPI / ISP block on the tunnel port
/// (<see cref="ConnectivityVerdict.DpiSuspected"/>), a generic network issue
/// (<see cref="ConnectivityVerdict.NetworkDown"/>), or something the probe
/// can't tell us about (<see cref="ConnectivityVerdict.Inconclusive"/>).
/// </summary>
/// <remarks>
/// <para>
/// Single-attempt only — the caller is responsible for invoking this at
/// most once per CLI process lifetime. Repeated invocations
/// re-run the probe; the caller is expected to memoise via
/// <see cref="DpiProbeRunner"/>.
/// </para>
/// <para>
/// Rescue-port probe runs on <see cref="RescueProbePort"/> (<c>:443</c>) —
/// the default port of the WSS rescue transport still to
/// ship. Even before it lands, successful <c>:443</c> responses tell
/// the operator "switching ports is worth trying" without committing to
/// any particular application protocol.
/// </para>
/// </remarks>
public static class DpiBlockDetector
{
    /// <summary>Default probe timeout — 3 s.</summary>
    public static readonly TimeSpan DefaultProbeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Port used for the rescue-probe leg — the default WSS transport port.</summary>
    public const int RescueProbePort = 443;

    /// <summary>
    /// Classify a connect failure. Pure function — no network I/O other than
    /// the injected <paramref name="probe"/>, so the caller controls retry,
    /// memoisation, and timeout.
    /// </summary>
    /// <param name="tunnelHost">Hostname (or literal IP) the tunnel is configured against.</param>
    /// <param name="primaryPort">Primary tunnel port (typically <c>9443</c>).</param>
    /// <param name="primaryException">The exception that triggered the failure.</param>
    /// <param name="probe">Connectivity probe; defaults to <see cref="TcpConnectivityProbe.Instance"/>.</param>
    /// <param name="probeTimeout">Per-target probe timeout; defaults to <see cref="DefaultProbeTimeout"/>.</param>
    /// <param name="rescuePort">Override for tests.</param>
    /// <param name="ct">Cancellation token forwarded to the probe.</param>
    public static async Task<ConnectivityDiagnosis> ClassifyAsync(
        string tunnelHost,
        int primaryPort,
        Exception primaryException,
        IConnectivityProbe? probe = null,
        TimeSpan? probeTimeout = null,
        int rescuePort = RescueProbePort,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(tunnelHost))
        {
            return new ConnectivityDiagnosis(
                ConnectivityVerdict.NotProbed,
                "no tunnel host configured",
                TimeSpan.Zero);
        }

        if (!IsNetworkLevel(primaryException))
        {
            return new ConnectivityDiagnosis(
                ConnectivityVerdict.NotProbed,
                $"non-network exception ({primaryException.GetType().Name}) — skipped",
                TimeSpan.Zero);
        }

        probe ??= TcpConnectivityProbe.Instance;
        var timeout = probeTimeout ?? DefaultProbeTimeout;

        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool rescueOk;
        try
        {
            rescueOk = await probe.CanConnectAsync(tunnelHost, rescuePort, timeout, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            sw.Stop();
            return new ConnectivityDiagnosis(
                ConnectivityVerdict.Inconclusive,
                $"probe errored: {ex.GetType().Name}",
                sw.Elapsed);
        }
        sw.Stop();

        if (rescueOk)
        {
            return new ConnectivityDiagnosis(
                ConnectivityVerdict.DpiSuspected,
                $"primary {tunnelHost}:{primaryPort} unreachable but :{rescuePort} responded — " +
                $"ISP / middlebox likely blocks the tunnel port. WSS:443 rescue transport will be used once available (ADR-009 Phase 5).",
                sw.Elapsed);
        }

        return new ConnectivityDiagnosis(
            ConnectivityVerdict.NetworkDown,
            $"neither {tunnelHost}:{primaryPort} nor :{rescuePort} responded — generic connectivity issue " +
            "(check DNS, VPN, captive portal, or local firewall).",
            sw.Elapsed);
    }

    /// <summary>Walk the exception chain looking for any socket / IO / Timeout node — the only failures a TCP probe can usefully classify.</summary>
    internal static bool IsNetworkLevel(Exception ex) => WssRescueClassifier.IsNetworkLevel(ex);
}
