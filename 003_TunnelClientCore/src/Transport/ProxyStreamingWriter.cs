using System.Text;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Telemetry;
using Tunnel2.Protocol.Mux;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Streams backend bytes back to the relay on the stream's own mux channel: a
/// <see cref="TunnelFrameType.ResponseOpenStream"/> envelope first, then the bytes as
/// <see cref="TunnelFrameType.DataResponseStream"/> chunks of at most
/// <see cref="MuxDefaults.DataChunkSize"/>, and <see cref="TunnelFrameType.DataResponseEnd"/> on
/// <see cref="CompleteAsync"/>. The status code is read from an HTTP status line at the start.
/// </summary>
public sealed class ProxyStreamingWriter(
    IConnectionPool connectionPool,
    Guid sessionId,
    Guid streamId,
    LimitEnforcer? limitEnforcer,
    TunnelCorrelationContext? correlation)
{
    private bool _opened;
    private bool _completed;

    /// <summary>Status of the HTTP response written, when the bytes began with a status line.</summary>
    public int? StatusCode { get; private set; }

    public long TotalBytesWritten { get; private set; }

    public async Task WriteAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        if (data.IsEmpty)
        {
            return;
        }

        if (TotalBytesWritten == 0)
        {
            StatusCode = ReadStatusCode(data.Span);
        }

        await OpenAsync(cancellationToken);
        for (var offset = 0; offset < data.Length; offset += MuxDefaults.DataChunkSize)
        {
            var chunk = data.Slice(offset, Math.Min(MuxDefaults.DataChunkSize, data.Length - offset)).ToArray();
            await SendAsync(TunnelFrameType.DataResponseStream, chunk, cancellationToken);
            limitEnforcer?.RecordFrameSent(streamId, chunk.Length);
            TotalBytesWritten += chunk.Length;
        }
    }

    /// <summary>Ends the response (opening it first when nothing was written); later calls do nothing.</summary>
    public async Task CompleteAsync(CancellationToken cancellationToken)
    {
        if (_completed)
        {
            return;
        }

        await OpenAsync(cancellationToken);
        _completed = true;
        await SendAsync(TunnelFrameType.DataResponseEnd, [], cancellationToken);
    }

    private async Task OpenAsync(CancellationToken cancellationToken)
    {
        if (_opened)
        {
            return;
        }

        _opened = true;
        await SendAsync(TunnelFrameType.ResponseOpenStream, [], cancellationToken);
    }

    private Task SendAsync(TunnelFrameType type, byte[] payload, CancellationToken cancellationToken)
        => connectionPool.SendFrameAsync(streamId, new TunnelFrame
        {
            Type = type,
            SessionId = sessionId,
            StreamId = streamId,
            Payload = payload,
            PayloadLength = payload.Length,
            Metadata = correlation?.GetFrameMetadata(streamId)
        }, cancellationToken);

    /// <summary>"HTTP/1.1 200 OK" → 200; null for anything else.</summary>
    private static int? ReadStatusCode(ReadOnlySpan<byte> data)
    {
        var head = Encoding.ASCII.GetString(data[..Math.Min(16, data.Length)]);
        return head.StartsWith("HTTP/", StringComparison.Ordinal)
               && head.IndexOf(' ') is var space and > 0
               && head.Length >= space + 4
               && int.TryParse(head.AsSpan(space + 1, 3), out var status)
            ? status
            : null;
    }
}
