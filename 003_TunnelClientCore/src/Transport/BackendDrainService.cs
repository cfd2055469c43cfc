using System.Text.Json;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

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
    /// Fails the stream: a <see cref="TunnelFrameType.TunnelError"/> with a backend-error payload,
    /// which the pool sends as the stream's answer, or as an abort once a response was opened.
    /// </summary>
    public static Task SendErrorToClientAsync(
        IConnectionPool connectionPool,
        Guid sessionId,
        Guid streamId,
        string message,
        CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new StreamErrorPayload { ErrorCode = StreamErrorCode.BackendError, ErrorMessage = message },
            JsonOptions.Default);
        return connectionPool.SendFrameAsync(streamId, new TunnelFrame
        {
            Type = TunnelFrameType.TunnelError,
            SessionId = sessionId,
            StreamId = streamId,
            Payload = payload,
            PayloadLength = payload.Length
        }, cancellationToken);
    }
}
