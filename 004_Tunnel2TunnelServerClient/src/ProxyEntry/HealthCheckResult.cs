namespace Tunnel2.ProxyEntry.Client;

/// <summary>
/// Outcome of one public health probe. A split brain is a relay answering that another
/// entry owns the tunnel (X-Tunnel-Error, with the owner's id).
/// </summary>
public sealed class HealthCheckResult
{
    public bool IsHealthy { get; init; }
    public bool IsSplitBrain { get; init; }
    public string? ErrorType { get; init; }
    public string? OwnerEntryId { get; init; }
    public string? ErrorMessage { get; init; }
}
