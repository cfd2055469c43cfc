using System;

namespace Tunnel.ClientCore.Events;

/// <summary>
/// One TCP leg began forwarding to the local backend. Pair with
/// <see cref="TcpStreamCompletedMeta"/> (same StreamId) for duration/byte accounting.
/// </summary>
public sealed record TcpStreamStarted : TunnelEvent
{
    private readonly Guid streamId;
    private readonly string backendHost;
    private readonly int backendPort;

    protected override System.Type EqualityContract => typeof(TcpStreamStarted);

    public required Guid StreamId
    {
        get => streamId;
        init => streamId = value;
    }

    public required string BackendHost
    {
        get => backendHost;
        init => backendHost = value;
    }

    public required int BackendPort
    {
        get => backendPort;
        init => backendPort = value;
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(nameof(TcpStreamStarted));
        sb.Append(" { ");
        if (PrintMembers(sb)) { sb.Append(' '); }
        sb.Append('}');
        return sb.ToString();
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder)) { builder.Append(", "); }
        builder.Append("StreamId = ");
        builder.Append(StreamId.ToString());
        builder.Append(", BackendHost = ");
        builder.Append(BackendHost);
        builder.Append(", BackendPort = ");
        builder.Append(BackendPort.ToString());
        return true;
    }

    public override int GetHashCode()
    {
        var hash = (base.GetHashCode() * -1521134295) + System.Collections.Generic.EqualityComparer<Guid>.Default.GetHashCode(streamId);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(backendHost);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(backendPort);
        return hash;
    }

    public bool Equals(TcpStreamStarted? other)
    {
        return (object)this == other || (base.Equals((TunnelEvent?)other) && System.Collections.Generic.EqualityComparer<Guid>.Default.Equals(streamId, other.streamId) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(backendHost, other.backendHost) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(backendPort, other.backendPort));
    }
}
