using System.Buffers.Binary;

namespace Tunnel2.Protocol.Mux;

/// <summary>
/// Moves a stream across the single multiplex channel.
/// </summary>
public static class MuxChunkIo
{
    /// <summary>Longest accepted data chunk.</summary>
    public const int MaxChunkBytes = 4 * 1024 * 1024;

    /// <summary>Chunk length 0: clean end-of-stream.</summary>
    private const int EndMarker = 0;
    /// <summary>Chunk length -1: abortive termination of both directions.</summary>
    private const int AbortMarker = -1;

    public static async ValueTask WriteDataAsync(Stream stream, ReadOnlyMemory<byte> data, CancellationToken cancellationToken)
    {
        if (data.Length == 0)
        {
            return;
        }

        var buffer = new byte[4 + data.Length];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, data.Length);
        data.CopyTo(buffer.AsMemory(4));
        await stream.WriteAsync(buffer, cancellationToken);
        // Per-chunk flush: a chunk never sits buffered waiting for the writer's next chunk.
        await stream.FlushAsync(cancellationToken);
    }

    public static async ValueTask WriteEndAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, EndMarker);
        await stream.WriteAsync(buffer, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    public static async ValueTask WriteAbortAsync(Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, AbortMarker);
        await stream.WriteAsync(buffer, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Reads the next chunk.
    /// </summary>
    public static async ValueTask<(MuxChunkKind Kind, byte[] Data)> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var prefix = new byte[4];
        var read = await stream.ReadAsync(prefix.AsMemory(0, 1), cancellationToken);
        if (read == 0)
        {
            // A channel that vanished mid-stream is treated as an abort so both sides unwind.
            return (MuxChunkKind.Abort, Array.Empty<byte>());
        }

        await stream.ReadExactlyAsync(prefix.AsMemory(1, 3), cancellationToken);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);

        switch (length)
        {
            case EndMarker:
                return (MuxChunkKind.End, Array.Empty<byte>());
            case AbortMarker:
                return (MuxChunkKind.Abort, Array.Empty<byte>());
            case < 0 or > MaxChunkBytes:
                throw new InvalidDataException($"Mux data chunk length {length} is out of range (1..{MaxChunkBytes})");
        }

        var payload = await ReadPayloadAsync(stream, length, cancellationToken);
        return (MuxChunkKind.Data, payload);
    }

    private static async ValueTask<byte[]> ReadPayloadAsync(Stream stream, int length, CancellationToken cancellationToken)
    {
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancellationToken);
        return payload;
    }
}
