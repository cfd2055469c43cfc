namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

/// <summary>
/// Body of a stream-open frame carrying a whole HTTP request: the raw HTTP/1.1 request,
/// base64-encoded, and the kind of proxying it asks for.
/// </summary>
public sealed class RequestPayload
{
    public string? HttpRequestBase64 { get; init; }
    public string? ProxyType { get; init; }
}
