namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

/// <summary>
/// Body of a GoAway frame: the server ends the session (or refuses a handshake).
/// </summary>
public sealed class GoAwayPayload
{
    public StreamErrorCode ErrorCode { get; init; }
    public Guid? LastStreamId { get; init; }
    public string? DebugData { get; init; }
}
