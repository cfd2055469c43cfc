namespace Tunnel.ClientCore.Telemetry;

/// <summary>
/// Health verdict derived from the session's counters, with the reasons when unhealthy.
/// </summary>
public sealed record HealthStatus(bool IsHealthy, IReadOnlyList<string> Issues);
