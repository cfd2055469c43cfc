using Tunnel.ClientCore.CircuitBreaker;
using Tunnel.ClientCore.Events;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.ViewModel;

/// <summary>
/// One point-in-time view of a tunnel for the monitor (<see cref="ITunnelStatusAggregator.GetSnapshot"/>).
/// </summary>
public sealed record TunnelStatusSnapshot
{
    public TunnelState State { get; init; }
    public string? PublicUrl { get; init; }
    public string? PrivateSshAccessFile { get; init; }
    public Guid? SessionId { get; init; }
    public DateTimeOffset? ConnectedAt { get; init; }
    public TimeSpan? Uptime { get; init; }
    public int TotalRequests { get; init; }
    public int RequestsLastMinute { get; init; }
    public int? AvgResponseTimeMs { get; init; }
    public long BytesSent { get; init; }
    public long BytesReceived { get; init; }
    public string BackendAddress { get; init; } = "";
    public string TunnelServerAddress { get; init; } = "";
    public SessionProtocol Protocol { get; init; }
    public int PoolSize { get; init; }
    public int ActiveConnections { get; init; }
    public bool CircuitBreakerEnabled { get; init; }
    public CircuitState? CircuitBreakerState { get; init; }
    public string? LastError { get; init; }
    public DateTimeOffset? LastErrorAt { get; init; }
    public DisconnectedReason? LastDisconnectReason { get; init; }
    public DateTimeOffset? LastServerContactUtc { get; init; }
    public TimeSpan? ServerContactSilenceThreshold { get; init; }
    public IReadOnlyList<HttpRequestCompletedMeta> RecentRequests { get; init; } = [];
    public IReadOnlyList<TcpStreamCompletedMeta> RecentStreams { get; init; } = [];
    public IReadOnlyList<LogMessageReceived> RecentLogs { get; init; } = [];
    public IReadOnlyList<LiveRequestRow> LiveRequests { get; init; } = [];
    public IReadOnlyList<LiveStreamRow> LiveStreams { get; init; } = [];
}
