using Tunnel2.TunnelServer.Client.Clients;

namespace Tunnel2.TunnelServer.Client.Common;

/// <summary>
/// Configuration options for TunnelServer client.
/// </summary>
public sealed class TunnelClientOptions
{
    /// <summary>
    /// Base URL of the TunnelServer (e.g., http://tunnel.example.com).
    /// </summary>
    public required string TunnelServerUrl { get; init; }

    /// <summary>
    /// License key for authentication.
    /// </summary>
    public required string LicenseKey { get; init; }

    /// <summary>
    /// Client version string. Defaults to 1.0.0 if not specified.
    /// </summary>
    public string ClientVersion { get; init; } = "1.0.0";

    /// <summary>
    /// Connection timeout in milliseconds.
    /// </summary>
    public int ConnectionTimeoutMs { get; init; } = 30000;

    /// <summary>
    /// Heartbeat interval in milliseconds.
    /// </summary>
    public int HeartbeatIntervalMs { get; init; } = 30000;

    /// <summary>
    /// Maximum number of reconnection attempts.
    /// </summary>
    public int MaxReconnectAttempts { get; init; } = 3;

    /// <summary>
    /// Delay between reconnection attempts in milliseconds.
    /// </summary>
    public int ReconnectDelayMs { get; init; } = 5000;
}
