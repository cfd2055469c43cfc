namespace Tunnel.ClientCore.Transport.Tls;

/// <summary>
/// Development TLS bypass: the handler trusts any server certificate. Callers use it only when
/// the session explicitly skips verification (--insecure-tls or the dev environment switch).
/// </summary>
public static class DevTlsBypass
{
    /// <summary>An HTTP handler that accepts every server certificate.</summary>
    public static HttpClientHandler AcceptAnyHttpHandler() => new()
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
    };
}
