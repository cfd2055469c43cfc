namespace Tunnel.ClientCore.Reconnect;

/// <summary>
/// Default predicate for "is this exception worth retrying?" — a typed entry point for
/// the reconnect supervisor that consults the shared <see cref="DefaultRetryPolicy" />,
/// so transport failures stay retryable while a LICENSE_NOT_FOUND rejection or a
/// non-retryable <see cref="Tunnel.ClientCore.Exceptions.TunnelException" /> is terminal.
/// </summary>
public static class ReconnectRetryPolicy
{
    public static bool ShouldRetry(Exception ex) => DefaultRetryPolicy.ShouldRetry(ex);
}
