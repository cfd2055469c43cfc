namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

/// <summary>
/// Body of an Error frame.
/// </summary>
public sealed class StreamErrorPayload
{
    public StreamErrorCode ErrorCode { get; init; }
    public string ErrorMessage { get; init; } = string.Empty;
}
