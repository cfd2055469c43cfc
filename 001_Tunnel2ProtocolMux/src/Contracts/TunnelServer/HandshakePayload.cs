using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// The client's handshake (and poll) request on the control plane, sent as JSON.
/// </summary>
public sealed class HandshakePayload
{
    public string HardwareThumbprint { get; init; } = string.Empty;
    public string? SecretToken { get; init; }
    public SessionProtocol Protocol { get; init; }
    public Guid? TunnelId { get; init; }
    public string? SelectedLicenseSecret { get; init; }
    public bool ForceReplace { get; init; }
    public int? ContractVersion { get; init; }
    public string? RequestedPrimaryHost { get; init; }
    public Guid? ClientInstanceId { get; init; }
    public string[]? SupportedCapabilities { get; set; }
    public string? PrivateSshKeyHash { get; set; }
    public string? PrivateAccessBindPermit { get; set; }
    public Guid? MachineId { get; set; }
    public string? MachineName { get; init; }
    public Guid[]? KnownTunnelIds { get; init; }
    public ExplicitStartRequest? ExplicitStart { get; init; }
    public string ClientVersion { get; set; } = string.Empty;
    public string? ClientReleaseVersion { get; set; }
}
