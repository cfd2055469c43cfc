namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// The server has no free tunnel slot for this licence. The refusal ends the tunnel: an
/// immediate retry would only be refused again, so the host reports it instead.
/// </summary>
public sealed class TunnelLimitReachedException : TunnelException
{
    public TunnelLimitReachedException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public override bool IsRetryable => false;
}
