namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// The server refused the licence for a permanent reason (<see cref="Kind"/>); never retryable.
/// </summary>
public sealed class LicenceRefusedException : TunnelException
{
    public LicenceRefusedException(LicenceRefusalKind kind, string code, string message)
        : base(message)
    {
        Kind = kind;
        Code = code;
    }

    /// <summary>The machine-readable classification of the refusal.</summary>
    public LicenceRefusalKind Kind { get; }

    /// <summary>The server's refusal code.</summary>
    public string Code { get; }

    /// <inheritdoc />
    public override bool IsRetryable => false;
}
