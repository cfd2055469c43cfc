namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// An explicit manual start carried in a handshake: Action is "prepare" or "apply".
/// </summary>
public sealed class ExplicitStartRequest
{
    public string Action { get; init; } = string.Empty;
    public Guid CommandId { get; init; }
    public Guid TunnelId { get; init; }
    public Guid ClientInstanceId { get; init; }
    public string LicenseSecret { get; init; } = string.Empty;
    public long? ExpectedIntentVersion { get; init; }
}
