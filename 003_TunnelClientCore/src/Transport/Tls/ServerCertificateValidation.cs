using System.Net.Security;

namespace Tunnel.ClientCore.Transport.Tls;

/// <summary>
/// Server certificate checks shared by the control plane, the mux uplink and the HTTP clients:
/// the platform's chain and name validation, unless the session explicitly skips verification.
/// </summary>
public static class ServerCertificateValidation
{
    /// <summary>Validation callback for a TLS listener (control plane, mux uplink).</summary>
    public static RemoteCertificateValidationCallback ForTlsListener(bool insecureSkipVerify)
        => (_, _, _, errors) => insecureSkipVerify || errors == SslPolicyErrors.None;

    /// <summary>Message handler for an HTTP client with the same rule.</summary>
    public static HttpMessageHandler ForHttp(bool insecureSkipVerify)
        => insecureSkipVerify ? DevTlsBypass.AcceptAnyHttpHandler() : new HttpClientHandler();
}
