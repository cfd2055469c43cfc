using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Telemetry;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.WebSocket;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Tcp;

/// <summary>
/// Pipes raw TCP streams of a TCP session to the local backend. The relay opens a stream with
/// TCP stream metadata; the handler connects to the backend and copies relay data into the
/// backend socket, and backend bytes back as the stream's response. The relay's end of data
/// half-closes the backend socket; the backend's end of data ends the stream. Each stream
/// publishes <see cref="TcpStreamStarted"/> and, when it ends, <see cref="TcpStreamCompletedMeta"/>.
/// </summary>
public sealed class TcpStreamHandler(
    string backendHost,
    int backendPort,
    IConnectionPool connectionPool,
    Guid sessionId,
    TunnelMetrics metrics,
    IEventBus? eventBus,
    TunnelCorrelationContext correlation,
    int maxConcurrentConnections = 0)
{
    private readonly ConcurrentDictionary<Guid, TcpStream> _streams = new();

    /// <summary>What a stream bridged through this handler shares with it.</summary>
    internal (TunnelMetrics Metrics, TunnelCorrelationContext Correlation) Services => (metrics, correlation);

    /// <summary>True when the handler was built for this backend, session and connection limit.</summary>
    internal bool MatchesConfiguration(string host, int port, Guid session, int maxConcurrentTcpConnections)
        => string.Equals(host, backendHost, StringComparison.OrdinalIgnoreCase)
           && port == backendPort
           && session == sessionId
           && maxConcurrentTcpConnections == maxConcurrentConnections;

    /// <summary>Whether an OPEN payload is TCP stream metadata (Kind Tcp).</summary>
    public bool TryRoute(byte[] payload)
    {
        try
        {
            return JsonSerializer.Deserialize<TunnelStreamMetadataDto>(payload, JsonOptions.Default) is { Kind: StreamKind.Tcp };
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public Task<bool> HandleOpenStreamAsync(Guid streamId, byte[] payload, CancellationToken cancellationToken)
        => HandleOpenStreamAsync(streamId, cancellationToken);

    /// <summary>
    /// Connects the stream to the backend and starts the backend → relay pump. A refused stream
    /// (connection limit or failed connect) is aborted towards the relay.
    /// </summary>
    public async Task<bool> HandleOpenStreamAsync(Guid streamId, CancellationToken cancellationToken)
    {
        if (maxConcurrentConnections > 0 && _streams.Count >= maxConcurrentConnections)
        {
            ConsoleHelper.WriteLine($"[CLIENT TCP] Stream {streamId} refused: {maxConcurrentConnections} connections already open");
            await AbortAsync(streamId);
            return false;
        }

        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(backendHost, backendPort, cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            client.Dispose();
            ConsoleHelper.WriteLine($"[CLIENT TCP] Backend {backendHost}:{backendPort} unreachable for stream {streamId}: {ex.Message}");
            metrics.RecordStreamFailed(ex.Message);
            await AbortAsync(streamId);
            return false;
        }

        var stream = new TcpStream(client);
        _streams[streamId] = stream;
        metrics.RecordStreamCreated();
        eventBus?.Publish(new TcpStreamStarted { StreamId = streamId, BackendHost = backendHost, BackendPort = backendPort });
        ConsoleHelper.WriteLine($"[CLIENT TCP] Stream {streamId} connected to {backendHost}:{backendPort}");
        _ = Task.Run(() => PumpBackendAsync(streamId, stream), CancellationToken.None);
        return true;
    }

    /// <summary>Connects a WebSocket stream registered by <see cref="WebSocketBridge.TryOpen"/> to the backend.</summary>
    public async Task OpenBridgedAsync(WebSocketStreamContext context, Guid streamId)
    {
        try
        {
            context.BackendSocket = new TcpClient { NoDelay = true };
            await context.BackendSocket.ConnectAsync(backendHost, backendPort, context.Cts.Token);
            context.BackendStream = context.BackendSocket.GetStream();
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT WS] Backend {backendHost}:{backendPort} unreachable for stream {streamId}: {ex.Message}");
            metrics.RecordStreamFailed(ex.Message);
            context.Dispose();
            await AbortAsync(streamId);
        }
    }

    /// <summary>Relay → backend bytes of a stream.</summary>
    public async Task HandleDataRequestAsync(Guid streamId, byte[] data, CancellationToken cancellationToken)
    {
        if (!_streams.TryGetValue(streamId, out var stream))
        {
            ConsoleHelper.WriteLine($"[CLIENT TCP] Data for unknown stream {streamId} ({data.Length} bytes) dropped");
            return;
        }

        try
        {
            await stream.Network.WriteAsync(data, cancellationToken);
            Interlocked.Add(ref stream.BytesIn, data.Length);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            ConsoleHelper.WriteLine($"[CLIENT TCP] Write to backend failed on stream {streamId}: {ex.Message}");
            await FinishAsync(streamId, stream, abort: true);
        }
    }

    /// <summary>The relay ended its data: half-close the backend socket. False for an unknown stream.</summary>
    public bool HandleCloseNotification(Guid streamId)
    {
        if (!_streams.TryGetValue(streamId, out var stream))
        {
            return false;
        }

        try
        {
            stream.Client.Client.Shutdown(SocketShutdown.Send);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // Already closed by the backend side.
        }

        return true;
    }

    public Task HandleCloseRequestAsync(Guid streamId, CancellationToken cancellationToken)
    {
        HandleCloseNotification(streamId);
        return Task.CompletedTask;
    }

    private async Task PumpBackendAsync(Guid streamId, TcpStream stream)
    {
        var writer = new ProxyStreamingWriter(connectionPool, sessionId, streamId, null, correlation);
        var buffer = ArrayPool<byte>.Shared.Rent(64 * 1024);
        var abort = false;
        try
        {
            int read;
            while ((read = await stream.Network.ReadAsync(buffer, stream.Lifetime.Token)) > 0)
            {
                await writer.WriteAsync(buffer.AsMemory(0, read), CancellationToken.None);
                Interlocked.Add(ref stream.BytesOut, read);
            }

            await writer.CompleteAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            abort = true;
            if (ex is not OperationCanceledException)
            {
                ConsoleHelper.WriteLine($"[CLIENT TCP] Stream {streamId} broke: {ex.Message}");
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }

        await FinishAsync(streamId, stream, abort);
    }

    /// <summary>Drops the stream once: closes the backend, aborts the relay side when asked, reports the totals.</summary>
    private async Task FinishAsync(Guid streamId, TcpStream stream, bool abort)
    {
        if (!_streams.TryRemove(new KeyValuePair<Guid, TcpStream>(streamId, stream)))
        {
            return;
        }

        stream.Lifetime.Cancel();
        stream.Client.Dispose();
        if (abort)
        {
            await AbortAsync(streamId);
            metrics.RecordStreamFailed(null);
        }
        else
        {
            metrics.RecordStreamCompleted();
        }

        eventBus?.Publish(new TcpStreamCompletedMeta
        {
            StreamId = streamId,
            DurationMs = stream.Started.ElapsedMilliseconds,
            BytesIn = Interlocked.Read(ref stream.BytesIn),
            BytesOut = Interlocked.Read(ref stream.BytesOut)
        });
        ConsoleHelper.WriteLine($"[CLIENT TCP] Stream {streamId} closed ({stream.BytesIn} bytes in, {stream.BytesOut} bytes out)");
    }

    /// <summary>Aborts the stream's channel towards the relay.</summary>
    private async Task AbortAsync(Guid streamId)
    {
        try
        {
            await connectionPool.SendFrameAsync(streamId, new TunnelFrame
            {
                Type = TunnelFrameType.CancelStream,
                SessionId = sessionId,
                StreamId = streamId
            }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT TCP] Abort of stream {streamId} failed: {ex.Message}");
        }
    }

    private sealed class TcpStream(TcpClient client)
    {
        public TcpClient Client { get; } = client;
        public NetworkStream Network { get; } = client.GetStream();
        public CancellationTokenSource Lifetime { get; } = new();
        public Stopwatch Started { get; } = Stopwatch.StartNew();
        public long BytesIn;
        public long BytesOut;
    }
}
