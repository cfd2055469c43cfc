using Nerdbank.Streams;

namespace Tunnel2.Protocol.Mux;

public readonly record struct WssHandshakeResult(WssHandshakeOutcome Outcome, Exception? Exception = null);

public static class WssHandshakeConnection
{
    public static async Task<WssHandshakeResult> RunAsync(
        System.Net.WebSockets.WebSocket webSocket,
        string remote,
        TimeSpan handshakeTimeout,
        Func<Stream, string, CancellationToken, Task> negotiatedStreamHandler,
        CancellationToken requestAborted)
    {
        ArgumentNullException.ThrowIfNull(webSocket);

        using Stream wsStream = webSocket.AsStream();
        return await RunOverStreamAsync(wsStream, remote, handshakeTimeout, negotiatedStreamHandler, requestAborted);
    }

    internal static async Task<WssHandshakeResult> RunOverStreamAsync(
        Stream negotiatedStream,
        string remote,
        TimeSpan handshakeTimeout,
        Func<Stream, string, CancellationToken, Task> negotiatedStreamHandler,
        CancellationToken requestAborted)
    {
        ArgumentNullException.ThrowIfNull(negotiatedStream);
        ArgumentNullException.ThrowIfNull(negotiatedStreamHandler);

        using var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(requestAborted);
        handshakeCts.CancelAfter(handshakeTimeout);

        try
        {
            await negotiatedStreamHandler(negotiatedStream, remote, handshakeCts.Token);
            return new(WssHandshakeOutcome.Completed);
        }
        catch (OperationCanceledException) when (handshakeCts.IsCancellationRequested && !requestAborted.IsCancellationRequested)
        {
            return new(WssHandshakeOutcome.HandshakeTimedOut);
        }
        catch (Exception exception)
        {
            return new(WssHandshakeOutcome.Faulted, exception);
        }
    }
}

public enum WssHandshakeOutcome
{
    Completed,
    HandshakeTimedOut,
    Faulted
}
