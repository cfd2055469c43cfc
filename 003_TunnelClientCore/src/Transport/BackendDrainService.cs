using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;

namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Ends a stream towards the relay when the client has nothing (more) to answer on it.
/// </summary>
public static class BackendDrainService
{
    /// <summary>Ends the stream with an empty response.</summary>
    public static Task SendCloseToClientAsync(
        IConnectionPool connectionPool,
        Guid sessionId,
        Guid streamId,
        CancellationToken cancellationToken)
        => new ProxyStreamingWriter(connectionPool, sessionId, streamId, null, null).CompleteAsync(cancellationToken);

    /// <summary>
    /// Fails the stream with a backend error, which the pool sends as the stream's answer, or as
    /// an abort once a response was opened.
    /// </summary>
    public static Task SendErrorToClientAsync(
        IConnectionPool connectionPool,
        Guid sessionId,
        Guid streamId,
        string message,
        CancellationToken cancellationToken)
        => connectionPool.SendFrameAsync(
            streamId,
            TunnelFrameFactory.CreateErrorFrame(sessionId, streamId, StreamErrorCode.BackendError, message),
            cancellationToken);
}
