using Tunnel.ClientCore.Exceptions;

namespace Tunnel.ClientApp.Commands;

/// <summary>Pure predicate — unit-tested in isolation.</summary>
internal static class ReconnectRetryPolicy
{
    /// <summary>True for transient network failures and retryable TunnelExceptions; false for LICENSE_NOT_FOUND (permanent, no retry) and anything else.</summary>
    public static bool ShouldRetry(Exception ex)
    {
        if (ex is TimeoutException or System.IO.IOException or System.Net.Sockets.SocketException)
        {
            return true;
        }

        if (ex is InvalidOperationException ioe && ioe.Message.Contains("LICENSE_NOT_FOUND", StringComparison.Ordinal))
        {
            return false;
        }

        if (ex is TunnelException tex)
        {
            return tex.IsRetryable;
        }

        return false;
    }
}
