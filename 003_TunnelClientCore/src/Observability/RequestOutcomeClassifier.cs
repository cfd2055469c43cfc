using System.Net.Sockets;

namespace Tunnel.ClientCore.Observability;

/// <summary>
/// Turns how a tunneled request ended (a backend status, or the exception that stopped it) into
/// a <see cref="RequestOutcome"/> for the console and the inspector.
/// </summary>
public static class RequestOutcomeClassifier
{
    /// <summary>2xx/3xx → Success, 4xx → ClientError, anything else → ServerError.</summary>
    public static RequestOutcome FromStatusCode(int statusCode, long bytesOut, bool asciiIcons)
    {
        var category = statusCode switch
        {
            >= 200 and < 400 => RequestOutcomeCategory.Success,
            >= 400 and < 500 => RequestOutcomeCategory.ClientError,
            _ => RequestOutcomeCategory.ServerError
        };
        return new RequestOutcome(category, IconFor(category, asciiIcons), $"{statusCode} ({FormatBytes(bytesOut)})");
    }

    /// <summary>
    /// Classifies the failure: refused or reset backend connections by the socket error, timeouts
    /// and cancellations by the reason of the cancel chain, anything else as a tunnel error.
    /// </summary>
    public static RequestOutcome FromException(
        Exception exception,
        string backendHost,
        int backendPort,
        TimeSpan backendTimeout,
        CancellationReason? cancellationReason,
        bool asciiIcons)
    {
        for (var current = exception; current is not null; current = current.InnerException)
        {
            if (current is SocketException socket)
            {
                switch (socket.SocketErrorCode)
                {
                    case SocketError.ConnectionRefused:
                        return Outcome(RequestOutcomeCategory.ConnectionRefused,
                            $"backend {backendHost}:{backendPort} refused the connection", asciiIcons);
                    case SocketError.ConnectionReset or SocketError.ConnectionAborted or SocketError.Shutdown:
                        return Outcome(RequestOutcomeCategory.BackendReset,
                            $"backend {backendHost}:{backendPort} reset the connection", asciiIcons);
                    case SocketError.TimedOut:
                        return Outcome(RequestOutcomeCategory.BackendTimeout,
                            $"backend {backendHost}:{backendPort} timed out", asciiIcons);
                }
            }
        }

        if (exception is OperationCanceledException or TimeoutException)
        {
            return cancellationReason switch
            {
                CancellationReason.ClientDisconnect => Outcome(RequestOutcomeCategory.ClientGone,
                    "client disconnected", asciiIcons),
                CancellationReason.CliShutdown => Outcome(RequestOutcomeCategory.TunnelError,
                    "stopped: tunnel shutting down", asciiIcons),
                _ => Outcome(RequestOutcomeCategory.BackendTimeout,
                    $"no response from {backendHost}:{backendPort} within {backendTimeout.TotalSeconds:F0}s", asciiIcons)
            };
        }

        return Outcome(RequestOutcomeCategory.TunnelError, exception.Message, asciiIcons);
    }

    private static RequestOutcome Outcome(RequestOutcomeCategory category, string text, bool asciiIcons)
        => new(category, IconFor(category, asciiIcons), text);

    private static string IconFor(RequestOutcomeCategory category, bool ascii) => category switch
    {
        RequestOutcomeCategory.Success => ascii ? "OK" : "✓",
        RequestOutcomeCategory.ClientError => ascii ? "!" : "⚠",
        RequestOutcomeCategory.BackendTimeout => ascii ? "T" : "⏱",
        RequestOutcomeCategory.ClientGone => ascii ? "-" : "↩",
        RequestOutcomeCategory.Pending => ascii ? "." : "…",
        _ => ascii ? "X" : "✗"
    };

    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes / (1024.0 * 1024):F1} MB"
    };
}
