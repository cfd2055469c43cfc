using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel2.TunnelServer.Client.Common;

/// <summary>
/// V2 handshake result with discovery and negotiation status.
/// </summary>
public sealed class HandshakeV2Result
{
    /// <summary>
    /// Whether handshake/discovery succeeded.
    /// </summary>
    public required bool Success { get; init; }

    /// <summary>
    /// Error code if handshake/discovery failed.
    /// </summary>
    public DiscoveryErrorCode? ErrorCode { get; init; }

    /// <summary>
    /// Human-readable error message if handshake/discovery failed.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Discovery/negotiation response if successful.
    /// Contains available licenses and registration status.
    /// </summary>
    public SessionNegotiationResponse? SessionNegotiationResponse { get; init; }

    /// <summary>
    /// Selected license after tunnel registration (if applicable).
    /// Null if discovery-only mode or registration failed.
    /// </summary>
    public LicenseEndpointInfo? SelectedLicense { get; init; }

    /// <summary>
    /// All rejected licenses with rejection reasons.
    /// Useful for informing user about unavailable licenses.
    /// </summary>
    public List<RejectedLicense> RejectedLicenses { get; init; } = new();

    /// <summary>
    /// Available licenses for this device (from discovery).
    /// </summary>
    public List<LicenseEndpointInfo>? AvailableLicenses { get; init; }
}
