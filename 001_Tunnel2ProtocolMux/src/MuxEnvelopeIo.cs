using System.Buffers.Binary;
using MessagePack;

namespace Tunnel2.Protocol.Mux;

/// <summary>
/// Length-prefixed envelope framing: a four-byte little-endian length, then the
/// MessagePack body.
/// </summary>
public static class MuxEnvelopeIo
{
    /// <summary>
    /// Largest accepted envelope body.
    /// </summary>
    public const int MaxEnvelopeBytes = 4 * 1024 * 1024;

    public static async ValueTask WriteAsync(Stream stream, MuxEnvelope envelope, CancellationToken cancellationToken)
    {
        var body = MessagePackSerializer.Serialize(envelope, MuxDefaults.SerializerOptions, cancellationToken);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame.AsSpan(4));

        await stream.WriteAsync(frame, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    public static async ValueTask<MuxEnvelope?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var prefix = new byte[4];
        var read = await stream.ReadAsync(prefix.AsMemory(0, 1), cancellationToken);
        if (read == 0)
        {
            return null;
        }

        await stream.ReadExactlyAsync(prefix.AsMemory(1, 3), cancellationToken);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);

        if (length <= 0 || length > MaxEnvelopeBytes)
        {
            throw new InvalidDataException($"Mux envelope length {length} is out of range (1..{MaxEnvelopeBytes})");
        }

        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken);
        return MessagePackSerializer.Deserialize<MuxEnvelope>(body, MuxDefaults.SerializerOptions, cancellationToken);
    }
}
