using System.Net.Sockets;

namespace Tunnel.ClientCore.WebSocket;

/// <summary>
/// One relayed WebSocket stream: its backend connection, whether the upgrade has completed, and
/// the cancellation that stops its pumps. Disposing closes the backend connection.
/// </summary>
public sealed class WebSocketStreamContext(Guid streamId, CancellationToken cancellationToken) : IDisposable
{
    private int _disposed;

    public Guid StreamId { get; } = streamId;

    public CancellationTokenSource Cts { get; } = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

    public TcpClient? BackendSocket { get; set; }

    public Stream BackendStream { get; set; } = Stream.Null;

    public bool UpgradeCompleted { get; set; }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try { Cts.Cancel(); } catch { }
        BackendStream.Dispose();
        BackendSocket?.Dispose();
        Cts.Dispose();
    }
}
