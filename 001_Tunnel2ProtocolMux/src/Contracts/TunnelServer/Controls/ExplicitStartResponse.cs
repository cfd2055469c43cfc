namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// The server's answer to an explicit start: Outcome "prepared", "applied", "superseded",
/// "refused" or "unavailable", with the intent versions it saw and the tunnel's desired state.
/// </summary>
public sealed class ExplicitStartResponse
{
    public string Outcome { get; init; } = string.Empty;
    public Guid CommandId { get; init; }
    public Guid TunnelId { get; init; }
    public long? ExpectedIntentVersion { get; init; }
    public long? CurrentIntentVersion { get; init; }
    public long? AppliedIntentVersion { get; init; }
    public string? CurrentDesiredState { get; init; }
}
