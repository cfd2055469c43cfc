namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// Thrown when the server responds with upstream/server‑side class failure
/// (5xx). Retryable because the server may recover.
/// </summary>
public sealed class ServerException : TunnelException
{
    public ServerException(string message)
        : base(message)
    {
    }

    public ServerException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <inheritdoc />
    public override bool IsRetryable => true;
}
