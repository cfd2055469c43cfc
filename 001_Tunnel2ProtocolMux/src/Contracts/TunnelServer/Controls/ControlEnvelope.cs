namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

/// <summary>
/// A control-plane message, JSON in a ControlPlane frame: a command from the server
/// (start, stop, restart, query-status, configure, configuration-read) or the client's answer
/// (ack, status-report, configuration-report, configuration-read-report).
/// </summary>
public sealed class ControlEnvelope
{
    public int V { get; init; }
    public string? Op { get; init; }
    public Guid CommandId { get; init; }
    public long? IntentVersion { get; init; }
    public Guid LicenseId { get; init; }
    public Guid TunnelId { get; init; }
    public Guid ExpectedClientInstanceId { get; init; }
    public string? DesiredState { get; init; }
    public string? IssuedBy { get; init; }
    public DateTimeOffset IssuedAtUtc { get; init; }
    public DateTimeOffset DeadlineUtc { get; init; }
    public string? Reason { get; init; }
    public string? Result { get; init; }
    public RemoteConfigurationChange? Configuration { get; init; }
    public RemoteConfigurationRead? ConfigurationRead { get; init; }
    public RemoteConfigurationReadResult? ConfigurationReadResult { get; init; }
    public RemoteConfigurationReceipt? ConfigurationReceipt { get; init; }
}
