using System.Buffers;
using System.Net.Sockets;
using System.Text;
using Tunnel.ClientCore.Http;
using Tunnel.ClientCore.Observability;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Forwards raw HTTP/1.1 requests to the local backend and streams each response back through
/// the pool. Every request gets its own backend connection with "Connection: close", so the
/// response ends when the backend closes it and is relayed byte for byte.
/// </summary>
public sealed class ReverseProxyService(string backendHost, int backendPort)
{
    /// <summary>A whole request carried in a stream's OPEN payload.</summary>
    public Task<(ProxyStreamingWriter Writer, Exception? Failure)> ProcessBackendRequestAsync(RequestPayload? payload, ProxyConnectionInfo connection, CancellationToken cancellationToken)
        => ServeAsync(
            Convert.FromBase64String(payload?.HttpRequestBase64 ?? string.Empty),
            connection.ConnectionPool,
            connection.SessionId,
            connection.StreamId,
            cancellationToken);

    /// <summary>
    /// Forwards <paramref name="rawRequest"/> and answers the stream with the response, or with a
    /// backend error when forwarding fails. Returns the writer and the failure, if any.
    /// </summary>
    internal async Task<(ProxyStreamingWriter Writer, Exception? Failure)> ServeAsync(
        byte[] rawRequest,
        IConnectionPool connectionPool,
        Guid sessionId,
        Guid streamId,
        CancellationToken cancellationToken)
    {
        var metadata = HttpRequestMetadataParser.ParseRequest(rawRequest);
        var requestLine = metadata is { } m ? $"{m.Method} {m.Path}" : "request";
        var writer = new ProxyStreamingWriter(connectionPool, sessionId, streamId, null, null);
        try
        {
            await ForwardAsync(rawRequest, writer, cancellationToken);
            var outcome = RequestOutcomeClassifier.FromStatusCode(
                writer.StatusCode ?? 0, writer.TotalBytesWritten, ConsoleCapabilities.UseAsciiIcons);
            ConsoleHelper.WriteLine($"[CLIENT] {outcome.Icon} {requestLine} — {outcome.StatusText}");
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            ConsoleHelper.WriteLine($"[CLIENT] {requestLine} on stream {streamId} failed: {ex.Message}");
            await BackendDrainService.SendErrorToClientAsync(
                connectionPool, sessionId, streamId, $"Failed to forward request: {ex.Message}", cancellationToken);
            return (writer, ex);
        }

        return (writer, null);
    }

    /// <summary>
    /// Sends the request to the backend and writes everything the backend answers to
    /// <paramref name="writer"/>, then ends the response.
    /// </summary>
    public async Task ForwardAsync(byte[] rawRequest, ProxyStreamingWriter writer, CancellationToken cancellationToken)
    {
        var headLength = IndexOfHeadEnd(rawRequest);
        var request = headLength < 0
            ? null
            : ReverseProxyHttpRequest.Parse(Encoding.Latin1.GetString(rawRequest, 0, headLength));
        if (request is null)
        {
            throw new InvalidDataException("Not an HTTP/1.x request head");
        }

        request.Headers["Connection"] = "close";
        request.Headers.Remove("Keep-Alive");

        using var backend = new TcpClient { NoDelay = true };
        await backend.ConnectAsync(backendHost, backendPort, cancellationToken);
        var stream = backend.GetStream();
        await stream.WriteAsync(ReverseProxyRequestFormatter.FormatHead(request), cancellationToken);
        await stream.WriteAsync(rawRequest.AsMemory(headLength), cancellationToken);

        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            int read;
            while ((read = await stream.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await writer.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        await writer.CompleteAsync(cancellationToken);
    }

    /// <summary>Length of the head including the empty line, or -1 when it is incomplete.</summary>
    private static int IndexOfHeadEnd(byte[] rawRequest)
    {
        var index = rawRequest.AsSpan().IndexOf("\r\n\r\n"u8);
        return index < 0 ? -1 : index + 4;
    }
}
