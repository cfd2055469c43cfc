using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel2.TunnelServer.Client.Common;

/// <summary>
/// Result from licence registration or ownership replacement operations.
/// </summary>
public sealed class LicenseRegistrationResult
{
    /// <summary>True if the operation succeeded.</summary>
    public required bool Success { get; init; }

    /// <summary>Human-readable status or error message.</summary>
    public required string Message { get; init; }

    /// <summary>The tier assigned on successful registration, null on failure.</summary>
    public ClientTier? Tier { get; init; }
}
