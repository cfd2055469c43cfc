namespace Tunnel.ClientCore.Transport;

/// <summary>
/// The relay closed its half of a buffered stream: whatever request it sent as data is
/// forwarded to the backend now.
/// </summary>
public static class CloseInitiationImpl
{
    /// <summary>
    /// Forwards the buffered request and streams the answer back (the forward ends the stream
    /// itself, with the response or an error). Returns true when nothing was buffered, so the
    /// caller still has to close the stream.
    /// </summary>
    public static async Task<bool> DrainStreamBufferAsync(
        IConnectionPool connectionPool,
        Guid sessionId,
        Guid streamId,
        StreamState state,
        ReverseProxyService reverseProxy,
        CancellationToken cancellationToken)
    {
        var request = state.ReadBuffer();
        if (request.Length == 0)
        {
            return true;
        }

        await reverseProxy.ServeAsync(request, connectionPool, sessionId, streamId, cancellationToken);
        return false;
    }
}
