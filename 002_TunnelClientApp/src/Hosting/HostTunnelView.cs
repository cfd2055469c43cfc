namespace Tunnel.ClientApp.Hosting;

/// <summary>The point in time state of one configured tunnel, as the host registry reports it.</summary>
internal sealed record HostTunnelView(
    /// <summary>The name the tunnel is configured under.</summary>
    string Name,
    /// <summary>What each leg is.</summary>
    HostTunnelSource Source,
    /// <summary>The URL the inbound leg answers at, once its listener has bound; null while it binds.</summary>
    string Address,
    /// <summary>The connection state the tunnel's own state machine currently reports.</summary>
    string State,
    /// <summary>True when the tunnel has failed and stopped retrying.</summary>
    bool IsFailed,
    /// <summary>The identifier the server bound the tunnel under, known once it has been established;
    /// null before that, and null against a server that predates the announcement.</summary>
    System.Guid? TunnelId);
