using Tunnel2.ProxyEntry.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Client-side state of one buffered request stream: the bytes received so far, the flow
/// control of both directions, and the response once it is complete. Data written to the
/// buffer wakes a consumer through <see cref="DataAvailableSemaphore"/> and
/// <see cref="DataReceived"/>.
/// </summary>
public sealed class StreamState(Guid streamId)
{
    private readonly object _bufferLock = new();
    private MemoryStream? _buffer = new();
    private readonly TaskCompletionSource<byte[]> _response = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public Guid StreamId { get; } = streamId;

    public StreamStateEnum State { get; set; }

    public CancellationTokenSource? CancellationTokenSource { get; init; }

    /// <summary>Stream metadata from the relay's OPEN, when it sent any.</summary>
    public TunnelStreamMetadataDto? Metadata { get; init; }

    /// <summary>Receive-side flow control (peer → client).</summary>
    public FlowController FlowController { get; } = new();

    /// <summary>Send-side flow control (client → peer), fed by WINDOW_UPDATE frames.</summary>
    public FlowController SendController { get; } = new();

    /// <summary>Released once per buffered write.</summary>
    public SemaphoreSlim DataAvailableSemaphore { get; } = new(0);

    /// <summary>Held by a consumer that must not be overrun; none by default.</summary>
    public SemaphoreSlim? BackpressureSemaphore { get; init; }

    /// <summary>Invoked after each buffered write and when the stream closes.</summary>
    public Action? DataReceived { get; set; }

    /// <summary>Completes when the stream's consumer has exited; complete when there is none.</summary>
    public Task ConsumerExitedTask { get; set; } = Task.CompletedTask;

    public DateTimeOffset LastActivity { get; private set; } = DateTimeOffset.UtcNow;

    public bool ResponseCompleted => _response.Task.IsCompleted;

    public void WriteToBuffer(byte[] data)
    {
        lock (_bufferLock)
        {
            if (_buffer is null)
            {
                throw new ObjectDisposedException(nameof(StreamState), $"Stream {StreamId} buffer is disposed");
            }

            _buffer.Write(data);
        }

        DataAvailableSemaphore.Release();
        DataReceived?.Invoke();
    }

    /// <summary>Takes every byte buffered so far, leaving the buffer empty.</summary>
    public byte[] ReadBuffer()
    {
        lock (_bufferLock)
        {
            if (_buffer is null)
            {
                return [];
            }

            var data = _buffer.ToArray();
            _buffer.SetLength(0);
            return data;
        }
    }

    public void DisposeBuffer()
    {
        lock (_bufferLock)
        {
            _buffer?.Dispose();
            _buffer = null;
        }
    }

    public void UpdateActivity() => LastActivity = DateTimeOffset.UtcNow;

    public void CompleteResponse(byte[] response) => _response.TrySetResult(response);
}
