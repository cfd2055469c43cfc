namespace Tunnel.ClientCore.Transport;

/// <summary>
/// Credit-based flow control of one stream direction. On the receive side the window shrinks
/// by every received byte and is re-opened in batches as bytes are consumed: once at least half
/// the initial window has been consumed, the consumed count is returned so the caller grants it
/// to the peer in a WINDOW_UPDATE. On the send side the window is the credit the peer granted.
/// </summary>
public sealed class FlowController(int initialWindow = FlowController.DefaultWindow) : IDisposable
{
    /// <summary>256 KiB, the mux channel's receive window.</summary>
    public const int DefaultWindow = 256 * 1024;

    private readonly object _lock = new();
    private int _receiveWindow = initialWindow;
    private int _consumedSinceUpdate;
    private long _sendWindow = initialWindow;
    private bool _disposed;

    public bool CanReceive(int bytes)
    {
        lock (_lock)
        {
            return bytes <= _receiveWindow;
        }
    }

    public int GetReceiveWindow()
    {
        lock (_lock)
        {
            return _receiveWindow;
        }
    }

    public void OnDataReceived(int bytes)
    {
        lock (_lock)
        {
            _receiveWindow -= bytes;
        }
    }

    /// <summary>
    /// Records consumed bytes; returns the window increment to grant the peer, or 0 while less
    /// than half the initial window has been consumed since the last grant.
    /// </summary>
    public int OnDataConsumed(int bytes)
    {
        lock (_lock)
        {
            _consumedSinceUpdate += bytes;
            if (_consumedSinceUpdate < initialWindow / 2)
            {
                return 0;
            }

            var increment = _consumedSinceUpdate;
            _consumedSinceUpdate = 0;
            _receiveWindow += increment;
            return increment;
        }
    }

    /// <summary>Adds send credit granted by the peer; ignored once disposed.</summary>
    public void OnWindowUpdate(int increment)
    {
        lock (_lock)
        {
            if (!_disposed && increment > 0)
            {
                _sendWindow += increment;
            }
        }
    }

    public long GetSendWindow()
    {
        lock (_lock)
        {
            return _sendWindow;
        }
    }

    /// <summary>Closes the controller: no more credit is taken or granted.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _sendWindow = 0;
        }
    }
}
