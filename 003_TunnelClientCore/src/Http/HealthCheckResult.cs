namespace Tunnel.ClientCore.Http;

/// <summary>
/// Answer of one public health probe. A split-brain answer comes from a relay entry that does
/// not own this tunnel (X-Tunnel-Error header), naming the owner when it knows it.
/// </summary>
public sealed record HealthCheckResult
{
    public bool IsHealthy { get; init; }
    public bool IsSplitBrain { get; init; }
    public string? ErrorType { get; init; }
    public string? OwnerEntryId { get; init; }
    public string? ErrorMessage { get; init; }
}
