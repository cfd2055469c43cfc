namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// Thrown when the local configuration or the server's answer does not fit what this
/// client was asked to run. Retrying with the same configuration cannot succeed.
/// </summary>
public sealed class ConfigurationException : TunnelException
{
    public ConfigurationException(string message)
        : base(message)
    {
    }

    public ConfigurationException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <inheritdoc />
    public override bool IsRetryable => false;
}
