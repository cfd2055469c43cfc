using System.Collections.Generic;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel2.TunnelServer.Client.Common;

/// <summary>
/// V2 discovery result containing licenses and error diagnostics.
///
/// V2 FEATURES:
/// - Available licenses
/// - Rejected licenses with specific rejection reasons
/// - Discovery error codes for precise diagnostics
///
/// Responsibility: Hold the result of license discovery from the V2 server.
/// </summary>
public sealed record DiscoveryResultV2
{
    /// <summary>
    /// Licenses eligible for use by this device.
    /// </summary>
    public required List<LicenseEndpointInfo> AvailableLicenses { get; init; }

    /// <summary>
    /// Licenses that were found but rejected, with specific reasons.
    /// </summary>
    public required List<RejectedLicense> RejectedLicenses { get; init; }

    /// <summary>
    /// Error code if discovery failed entirely (session-level error).
    /// Null if discovery succeeded (even if some licenses were rejected).
    /// </summary>
    public DiscoveryErrorCode? DiscoveryErrorCode { get; init; }

    /// <summary>
    /// Human-readable error message for discovery failure.
    /// </summary>
    public string? DiscoveryErrorMessage { get; init; }

    /// <summary>
    /// Represents an empty/successful discovery result with no available licenses.
    /// </summary>
    public static DiscoveryResultV2 Empty() => new()
    {
        AvailableLicenses = new List<LicenseEndpointInfo>(),
        RejectedLicenses = new List<RejectedLicense>()
    };
}
