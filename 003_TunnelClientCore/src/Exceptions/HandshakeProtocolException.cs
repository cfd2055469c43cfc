namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// Thrown when the WebSocket handshake is malformed or not the expected
/// version (wrong message shape, invalid length prefix, unparseable payload).
/// Treated as a terminal class failure; never retryable.
/// </summary>
public sealed class HandshakeProtocolException : TunnelException
{
    public HandshakeProtocolException(string message)
        : base(message)
    {
    }

    public HandshakeProtocolException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <inheritdoc />
    public override bool IsRetryable => false;
}
