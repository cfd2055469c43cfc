using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using Tunnel.ClientCore.Telemetry;
using Tunnel.ClientCore.Transport;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.WebSocket;

/// <summary>
/// Relays WebSocket streams between the relay and the backend. Streams live in the client's
/// shared table, so the client's data handler writes relay bytes straight to the backend once
/// the upgrade has completed; the bridge pumps backend bytes back as the stream's response.
/// </summary>
public static class WebSocketBridge
{
    /// <summary>
    /// Registers a stream the relay opened with WebSocket metadata (Protocol "Ws"); its first
    /// data is the upgrade request. Null when the payload is not such metadata.
    /// </summary>
    public static WebSocketStreamContext? TryOpen(
        Guid streamId,
        byte[] payload,
        IConnectionPool? connectionPool,
        Guid sessionId,
        (TunnelMetrics Metrics, TunnelCorrelationContext Correlation) services,
        ConcurrentDictionary<Guid, WebSocketStreamContext> streams)
    {
        TunnelStreamMetadataDto? metadata;
        try
        {
            metadata = JsonSerializer.Deserialize<TunnelStreamMetadataDto>(payload, JsonOptions.Default);
        }
        catch (JsonException)
        {
            return null;
        }

        if (metadata is null || metadata.Kind == StreamKind.Tcp
            || !string.Equals(metadata.Protocol, "Ws", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var context = new WebSocketStreamContext(streamId, CancellationToken.None);
        streams[streamId] = context;
        services.Metrics.RecordStreamCreated();
        return context;
    }

    /// <summary>
    /// Sends the upgrade request to the backend named by <paramref name="request"/> and answers
    /// the stream with the backend's reply. On 101 the stream is registered and relayed both ways
    /// until either side ends; any other reply ends the stream.
    /// </summary>
    public static async Task RelayUpgradeAsync(
        ParsedHttpRequest request,
        Guid streamId,
        IConnectionPool connectionPool,
        Guid sessionId,
        ConcurrentDictionary<Guid, WebSocketStreamContext> streams,
        CancellationToken cancellationToken)
    {
        var context = new WebSocketStreamContext(streamId, cancellationToken);
        try
        {
            context.BackendSocket = new TcpClient { NoDelay = true };
            await context.BackendSocket.ConnectAsync(request.Host, request.Port, cancellationToken);
            context.BackendStream = context.BackendSocket.GetStream();
            await context.BackendStream.WriteAsync(ReverseProxyRequestFormatter.FormatHead(request), cancellationToken);

            var response = await ReadResponseHeadAsync(context.BackendStream, cancellationToken);
            var writer = new ProxyStreamingWriter(connectionPool, sessionId, streamId, null, null);
            await writer.WriteAsync(response, cancellationToken);
            if (writer.StatusCode != 101)
            {
                ConsoleHelper.WriteLine($"[CLIENT WS] Backend refused the upgrade on stream {streamId} ({writer.StatusCode})");
                await writer.CompleteAsync(cancellationToken);
                context.Dispose();
                return;
            }

            context.UpgradeCompleted = true;
            var proxy = new WebSocketProxy(
                request.Headers["Sec-WebSocket-Key"], $"{request.Host}:{request.Port}", context, response, writer, streamId);
            streams[streamId] = context;
            proxy.Register();
            ConsoleHelper.WriteLine($"[CLIENT WS] WebSocket relay established on stream {streamId} → {proxy.BackendHost}");
            _ = Task.Run(() => PumpBackendAsync(proxy, streams), CancellationToken.None);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            context.Dispose();
            ConsoleHelper.WriteLine($"[CLIENT WS] Upgrade on stream {streamId} failed: {ex.Message}");
            await BackendDrainService.SendErrorToClientAsync(
                connectionPool, sessionId, streamId, $"WebSocket upgrade failed: {ex.Message}", cancellationToken);
        }
    }

    /// <summary>
    /// Moves an open backend WebSocket to the stream that repeated its upgrade: the previous
    /// stream is ended, the new one gets the backend's 101 and the relay from now on.
    /// </summary>
    public static async Task ForwardToBackendAsync(
        WebSocketProxy proxy,
        ParsedHttpRequest request,
        Guid streamId,
        IConnectionPool? connectionPool,
        Guid sessionId,
        ConcurrentDictionary<Guid, WebSocketStreamContext> streams,
        CancellationToken cancellationToken)
    {
        var writer = new ProxyStreamingWriter(connectionPool!, sessionId, streamId, null, null);
        await writer.WriteAsync(proxy.HandshakeResponse, cancellationToken);

        var previous = proxy.StreamId;
        var previousWriter = proxy.Writer;
        proxy.Writer = writer;
        proxy.StreamId = streamId;
        streams[streamId] = proxy.Context;
        streams.TryRemove(previous, out _);
        ConsoleHelper.WriteLine($"[CLIENT WS] {request.Method} {request.Target}: WebSocket to {proxy.BackendHost} moved from stream {previous} to {streamId}");
        try
        {
            await previousWriter.CompleteAsync(cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            ConsoleHelper.WriteLine($"[CLIENT WS] Ending stream {previous} failed: {ex.Message}");
        }
    }

    /// <summary>Backend → relay until the backend or the stream ends; then the stream is ended and dropped.</summary>
    private static async Task PumpBackendAsync(WebSocketProxy proxy, ConcurrentDictionary<Guid, WebSocketStreamContext> streams)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        try
        {
            int read;
            while ((read = await proxy.Context.BackendStream.ReadAsync(buffer, proxy.Context.Cts.Token)) > 0)
            {
                await proxy.Writer.WriteAsync(buffer.AsMemory(0, read), CancellationToken.None);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // The stream was closed from the relay side, or the backend connection broke.
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
            proxy.Unregister();
            try
            {
                await proxy.Writer.CompleteAsync(CancellationToken.None);
            }
            catch
            {
                // The stream may already be gone from the pool.
            }

            streams.TryRemove(new KeyValuePair<Guid, WebSocketStreamContext>(proxy.StreamId, proxy.Context));
            proxy.Context.Dispose();
        }
    }

    /// <summary>Reads from the backend until the end of the response head; returns every byte read.</summary>
    private static async Task<byte[]> ReadResponseHeadAsync(Stream backend, CancellationToken cancellationToken)
    {
        var response = new MemoryStream();
        var buffer = new byte[8192];
        while (response.GetBuffer().AsSpan(0, (int)response.Length).IndexOf("\r\n\r\n"u8) < 0)
        {
            var read = await backend.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                throw new IOException("Backend closed the connection before answering the upgrade");
            }

            response.Write(buffer, 0, read);
        }

        return response.ToArray();
    }
}
