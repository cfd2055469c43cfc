namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// Thrown when enroll or rebind is refused by the server with an auth‑failure
/// class outcome (e.g. 401, 403). The phase that triggered it must not proceed
/// to the next phase.
/// </summary>
public sealed class AuthenticationException : TunnelException
{
    private readonly bool _retryable;

    public AuthenticationException(string message, bool retryable = false)
        : base(message)
    {
        _retryable = retryable;
    }

    public AuthenticationException(string message, Exception innerException, bool retryable = false)
        : base(message, innerException)
    {
        _retryable = retryable;
    }

    /// <inheritdoc />
    public override bool IsRetryable => _retryable;
}
