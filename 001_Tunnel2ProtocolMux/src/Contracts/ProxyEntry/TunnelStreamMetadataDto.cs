namespace Tunnel2.ProxyEntry.Infrastructure.Contracts;

/// <summary>
/// Body of a relay stream-open frame: the stream's kind and its application protocol
/// ("Ws" for a WebSocket).
/// </summary>
public sealed class TunnelStreamMetadataDto
{
    public StreamKind Kind { get; init; }
    public string? Protocol { get; init; }
}
