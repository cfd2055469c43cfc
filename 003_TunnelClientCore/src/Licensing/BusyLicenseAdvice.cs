namespace Tunnel.ClientCore.Licensing;

/// <summary>
/// What to tell the user when every licence already runs a tunnel.
/// </summary>
public static class BusyLicenseAdvice
{
    /// <summary>The full advice, for the error that ends the attempt.</summary>
    public static string ForBusyLicense(Guid? requestedTunnelId) =>
        (requestedTunnelId is { } id
            ? $"Tunnel {id} is already running on another client. "
            : "Every licence already runs a tunnel. ")
        + "Stop the other client, or run again with --force to replace its tunnel.";

    /// <summary>One line for the licence menu.</summary>
    public static string ShortForBusyLicense(Guid? requestedTunnelId) =>
        requestedTunnelId is { } id
            ? $"Tunnel {id} is busy: use --force to replace it"
            : "Use --force to replace an existing tunnel";
}
