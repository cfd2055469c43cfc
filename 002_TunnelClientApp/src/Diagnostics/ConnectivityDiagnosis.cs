namespace Tunnel.ClientApp.Diagnostics;

/// <summary>
/// Outcome of the DPI / firewall single-attempt probe. Carried as a
/// <c>LogMessageReceived</c> line so headless operator scripts can grep the
/// log stream without subscribing to a typed event.
/// </summary>
public enum ConnectivityVerdict
{
    /// <summary>The probe did not run (e.g. non-network exception, empty host, or already-probed-once guard hit).</summary>
    NotProbed,
    /// <summary>Primary tunnel port failed with a network-level exception but the probe port (<c>:443</c>) responded — strongly suggests an ISP / firewall block on the tunnel port.</summary>
    DpiSuspected,
    /// <summary>Both primary and probe ports failed — generic network issue (DNS, captive portal, local firewall, VPN).</summary>
    NetworkDown,
    /// <summary>Probe couldn't make a decision (the probe itself threw).</summary>
    Inconclusive
}

/// <summary>Result of <see cref="DpiBlockDetector.ClassifyAsync"/>: verdict, operator-facing message and time spent probing.</summary>
public sealed record ConnectivityDiagnosis(
    ConnectivityVerdict Verdict,
    string Message,
    TimeSpan ProbeElapsed);
