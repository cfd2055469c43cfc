namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

/// <summary>
/// Body of a WindowUpdate frame: send credit granted for a stream, in bytes.
/// </summary>
public sealed class WindowUpdatePayload
{
    public int WindowSizeIncrement { get; init; }
}
