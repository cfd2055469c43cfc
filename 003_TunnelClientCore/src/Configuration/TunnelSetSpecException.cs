namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// A tunnel set that cannot be read, or an edit of it that the rules refuse.
/// </summary>
public sealed class TunnelSetSpecException : Exception
{
    public TunnelSetSpecException(string message)
        : base(message)
    {
    }

    public TunnelSetSpecException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
