using Tunnel.ClientCore.Exceptions;

namespace Tunnel.ClientCore.Reconnect;

/// <summary>
/// The shared "is this transport failure worth retrying?" decision — extracted so
/// both the connection supervisor's retry loop and the reconnect supervisor's outer
/// loop see the same answer for the same failure mode. Network and timeout exceptions
/// are transient (the server is temporarily unreachable); a <c>LICENSE_NOT_FOUND</c>
/// rejection and any non-retryable <see cref="TunnelException"/> are terminal.
/// </summary>
public static class DefaultRetryPolicy
{
    /// <summary>
    /// True when <paramref name="ex" /> is a transient transport failure that is worth
    /// retrying — an IO error, socket reset, or timeout. False for the terminal
    /// <c>LICENSE_NOT_FOUND</c> rejection and for any non-retryable
    /// <see cref="TunnelException"/>.
    /// </summary>
    public static bool ShouldRetry(Exception ex)
    {
        if (ex is System.IO.IOException or System.Net.Sockets.SocketException or TimeoutException)
        {
            return true;
        }

        if (ex is InvalidOperationException invOp && invOp.Message.Contains("LICENSE_NOT_FOUND"))
        {
            return false;
        }

        return ex is not TunnelException t || t.IsRetryable;
    }
}
