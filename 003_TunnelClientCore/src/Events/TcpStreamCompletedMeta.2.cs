using System;

namespace Tunnel.ClientCore.Events;

/// <summary>
/// One TCP leg finished, with its forwarded duration and byte counts.
/// Pairs with <see cref="TcpStreamStarted"/> by StreamId.
/// </summary>
public sealed record TcpStreamCompletedMeta : TunnelEvent
{
    private readonly Guid streamId;
    private readonly long durationMs;
    private readonly long bytesIn;
    private readonly long bytesOut;

    protected override System.Type EqualityContract => typeof(TcpStreamCompletedMeta);

    public required Guid StreamId
    {
        get => streamId;
        init => streamId = value;
    }

    public required long DurationMs
    {
        get => durationMs;
        init => durationMs = value;
    }

    public required long BytesIn
    {
        get => bytesIn;
        init => bytesIn = value;
    }

    public required long BytesOut
    {
        get => bytesOut;
        init => bytesOut = value;
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(nameof(TcpStreamCompletedMeta));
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
        builder.Append(", DurationMs = ");
        builder.Append(DurationMs.ToString());
        builder.Append(", BytesIn = ");
        builder.Append(BytesIn.ToString());
        builder.Append(", BytesOut = ");
        builder.Append(BytesOut.ToString());
        return true;
    }

    public override int GetHashCode()
    {
        var hash = (base.GetHashCode() * -1521134295) + System.Collections.Generic.EqualityComparer<Guid>.Default.GetHashCode(streamId);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(durationMs);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(bytesIn);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(bytesOut);
        return hash;
    }

    public bool Equals(TcpStreamCompletedMeta? other)
    {
        return (object)this == other || (base.Equals((TunnelEvent?)other) && System.Collections.Generic.EqualityComparer<Guid>.Default.Equals(streamId, other.streamId) && System.Collections.Generic.EqualityComparer<long>.Default.Equals(durationMs, other.durationMs) && System.Collections.Generic.EqualityComparer<long>.Default.Equals(bytesIn, other.bytesIn) && System.Collections.Generic.EqualityComparer<long>.Default.Equals(bytesOut, other.bytesOut));
    }
}
