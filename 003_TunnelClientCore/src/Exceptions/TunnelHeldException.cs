namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// The tunnel is <b>held</b> by another running process. When retryable, the client
/// keeps retrying with the same tunnel until it is released, up to the given bound.
/// </summary>
public sealed class TunnelHeldException : TunnelException
{
    private readonly bool _retryable;

    public TunnelHeldException(Guid? tunnelId, bool retryable, TimeSpan bound)
        : base(retryable
            ? $"tunnel {Describe(tunnelId)} is held by another running xtunnel process - retrying with the same tunnel until it is released (up to {bound.TotalSeconds:0}s)"
            : $"tunnel {Describe(tunnelId)} is held by another running xtunnel process")
    {
        TunnelId = tunnelId;
        _retryable = retryable;
    }

    public Guid? TunnelId { get; }

    /// <inheritdoc />
    public override bool IsRetryable => _retryable;

    private static string Describe(Guid? tunnelId) => tunnelId?.ToString() ?? "(unnamed)";
}
