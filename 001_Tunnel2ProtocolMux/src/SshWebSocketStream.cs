using System.Buffers.Binary;
using System.Net.WebSockets;

namespace Tunnel2.Protocol.Mux;

public sealed class SshWebSocketStream(WebSocket socket) : Stream
{
    const int MaxPayload = 16 * 1024;
    readonly byte[] _receive = new byte[MaxPayload + 1]; // Payload plus the message-kind octet.
    readonly SemaphoreSlim _writeLock = new(1, 1);
    int _offset;
    int _remaining;
    bool _readEnded;
    bool _writeEnded;

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        if (buffer.Length == 0 || _readEnded)
        {
            return 0;
        }

        if (_remaining == 0)
        {
            // One payload arrives as one binary WebSocket message, possibly in fragments.
            var messageLength = 0;
            while (true)
            {
                if (messageLength == _receive.Length) // The kind octet plus at most 16 KiB of payload fit the buffer.
                {
                    throw new IOException("SSH transport message exceeds its bound");
                }

                var received = await socket.ReceiveAsync(_receive.AsMemory(messageLength), cancellationToken);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    throw new IOException("SSH relay closed the connection");
                }

                if (received.MessageType != WebSocketMessageType.Binary)
                {
                    throw new IOException("SSH transport requires binary messages");
                }

                messageLength += received.Count;
                if (received.EndOfMessage)
                {
                    break;
                }
            }

            if (messageLength == 1 && _receive[0] == 1)
            {
                _readEnded = true;
                return 0;
            }

            if (messageLength <= 1 || _receive[0] != 0)
            {
                throw new IOException("Invalid SSH transport message");
            }

            _offset = 1;
            _remaining = messageLength - 1;
        }

        var count = Math.Min(buffer.Length, _remaining);
        _receive.AsMemory(_offset, count).CopyTo(buffer);
        _offset += count;
        _remaining -= count;
        return count;
    }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            if (_writeEnded)
            {
                throw new IOException("SSH transport write side is closed");
            }

            // Each write goes out as binary WebSocket messages of at most MaxPayload bytes,
            // each led by the data kind octet.
            while (!buffer.IsEmpty)
            {
                var count = Math.Min(buffer.Length, MaxPayload);
                var message = new byte[count + 1];
                buffer.Slice(0, count).CopyTo(message.AsMemory(1));
                await socket.SendAsync(message.AsMemory(), WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
                buffer = buffer.Slice(count);
            }
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task CompleteWritesAsync(CancellationToken cancellationToken)
    {
        // Signals a clean end of the write side with a one-octet end message;
        // later writes fail.
        await _writeLock.WaitAsync(cancellationToken);
        try
        {
            if (_writeEnded)
            {
                return;
            }

            _writeEnded = true;
            await socket.SendAsync(new byte[] { 1 }.AsMemory(), WebSocketMessageType.Binary, endOfMessage: true, cancellationToken);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        => WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
