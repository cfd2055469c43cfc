namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// Base of the client's typed failures. <see cref="IsRetryable"/> tells the reconnect
/// loop whether another attempt may succeed.
/// </summary>
public abstract class TunnelException : Exception
{
    protected TunnelException(string message)
        : base(message)
    {
    }

    protected TunnelException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>Whether retrying the same operation may succeed.</summary>
    public abstract bool IsRetryable { get; }
}
