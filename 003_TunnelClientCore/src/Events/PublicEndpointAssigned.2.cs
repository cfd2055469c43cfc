using System;

namespace Tunnel.ClientCore.Events;

/// <summary>
/// The public address assigned to this session — the HTTP/SSE URL or the TCP host and port.
/// </summary>
public sealed record PublicEndpointAssigned : TunnelEvent
{
    private readonly Guid sessionId;
    private readonly string? publicUrl;
    private readonly string? publicTcpHost;
    private readonly int? publicTcpPort;
    private readonly string protocol;
    private readonly Guid? tunnelId;
    private readonly string? privateSshAccessFile;

    protected override System.Type EqualityContract => typeof(PublicEndpointAssigned);

    public required Guid SessionId
    {
        get => sessionId;
        init => sessionId = value;
    }

    /// <summary>The assigned public URL when the protocol is HTTP/SSE; otherwise null.</summary>
    public string? PublicUrl
    {
        get => publicUrl;
        init => publicUrl = value;
    }

    /// <summary>The relay host of the TCP tunnel; null when not a TCP tunnel.</summary>
    public string? PublicTcpHost
    {
        get => publicTcpHost;
        init => publicTcpHost = value;
    }

    /// <summary>The assigned external TCP port; null when not a TCP tunnel.</summary>
    public int? PublicTcpPort
    {
        get => publicTcpPort;
        init => publicTcpPort = value;
    }

    /// <summary>The protocol of the endpoint, e.g. <c>"HTTP"</c>, <c>"SSE"</c>, or <c>"TCP"</c>.</summary>
    public required string Protocol
    {
        get => protocol;
        init => protocol = value;
    }

    /// <summary>The tunnel identity, when known.</summary>
    public Guid? TunnelId
    {
        get => tunnelId;
        init => tunnelId = value;
    }

    /// <summary>The private SSH access file name, when one applies.</summary>
    public string? PrivateSshAccessFile
    {
        get => privateSshAccessFile;
        init => privateSshAccessFile = value;
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(nameof(PublicEndpointAssigned));
        sb.Append(" { ");
        if (PrintMembers(sb)) { sb.Append(' '); }
        sb.Append('}');
        return sb.ToString();
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder)) { builder.Append(", "); }
        builder.Append("SessionId = ");
        builder.Append(SessionId.ToString());
        builder.Append(", PublicUrl = ");
        builder.Append(PublicUrl);
        builder.Append(", PublicTcpHost = ");
        builder.Append(PublicTcpHost);
        builder.Append(", PublicTcpPort = ");
        builder.Append(PublicTcpPort.ToString());
        builder.Append(", Protocol = ");
        builder.Append(Protocol);
        builder.Append(", TunnelId = ");
        builder.Append(TunnelId.ToString());
        builder.Append(", PrivateSshAccessFile = ");
        builder.Append(PrivateSshAccessFile);
        return true;
    }

    public override int GetHashCode()
    {
        var hash = (base.GetHashCode() * -1521134295) + System.Collections.Generic.EqualityComparer<Guid>.Default.GetHashCode(sessionId);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(publicUrl);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(publicTcpHost);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<int?>.Default.GetHashCode(publicTcpPort);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(protocol);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<Guid?>.Default.GetHashCode(tunnelId);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string?>.Default.GetHashCode(privateSshAccessFile);
        return hash;
    }

    public bool Equals(PublicEndpointAssigned? other)
    {
        return (object)this == other || (base.Equals((TunnelEvent?)other) && System.Collections.Generic.EqualityComparer<Guid>.Default.Equals(sessionId, other.sessionId) && System.Collections.Generic.EqualityComparer<string?>.Default.Equals(publicUrl, other.publicUrl) && System.Collections.Generic.EqualityComparer<string?>.Default.Equals(publicTcpHost, other.publicTcpHost) && System.Collections.Generic.EqualityComparer<int?>.Default.Equals(publicTcpPort, other.publicTcpPort) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(protocol, other.protocol) && System.Collections.Generic.EqualityComparer<Guid?>.Default.Equals(tunnelId, other.tunnelId) && System.Collections.Generic.EqualityComparer<string?>.Default.Equals(privateSshAccessFile, other.privateSshAccessFile));
    }
}
