using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// One tunnel of a tunnel set (<c>tunnels[]</c> in the YAML).
/// </summary>
public sealed record TunnelSpec
{
    public required string Name { get; init; }

    /// <summary>Pins a specific tunnel; null lets the licence choose its primary tunnel.</summary>
    public Guid? TunnelId { get; init; }

    public SessionProtocol Protocol { get; init; } = SessionProtocol.Http;

    /// <summary>The local target: <c>host:port</c>, an http(s) URL, or (TCP) a host with <see cref="TcpPort"/>.</summary>
    public required string Backend { get; init; }

    public int? TcpPort { get; init; }

    /// <summary>The licence secret; null takes the set's default.</summary>
    public string? License { get; init; }

    public string? Domain { get; init; }

    /// <summary>CIDRs allowed to reach the tunnel; null allows all.</summary>
    public IReadOnlyList<string>? Allow { get; init; }

    public bool CircuitBreaker { get; init; }

    /// <summary>0 means no limit.</summary>
    public int MaxConcurrentTcpConnections { get; init; }

    /// <summary>False after <c>tunnel stop</c>: the tunnel stays configured but is not started.</summary>
    public bool Enabled { get; init; } = true;
}
