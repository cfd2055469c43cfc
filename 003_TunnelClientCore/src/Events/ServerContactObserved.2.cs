using System;

namespace Tunnel.ClientCore.Events;

/// <summary>
/// A relay response arrived — proof the relay (and thus this session) is still alive.
/// </summary>
public sealed record ServerContactObserved : TunnelEvent
{
    private readonly DateTimeOffset lastContactUtc;
    private readonly TimeSpan silenceThreshold;

    protected override System.Type EqualityContract => typeof(ServerContactObserved);

    public required DateTimeOffset LastContactUtc
    {
        get => lastContactUtc;
        init => lastContactUtc = value;
    }

    public required TimeSpan SilenceThreshold
    {
        get => silenceThreshold;
        init => silenceThreshold = value;
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(nameof(ServerContactObserved));
        sb.Append(" { ");
        if (PrintMembers(sb)) { sb.Append(' '); }
        sb.Append('}');
        return sb.ToString();
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder)) { builder.Append(", "); }
        builder.Append("LastContactUtc = ");
        builder.Append(LastContactUtc.ToString());
        builder.Append(", SilenceThreshold = ");
        builder.Append(SilenceThreshold.ToString());
        return true;
    }

    public override int GetHashCode()
    {
        var hash = (base.GetHashCode() * -1521134295) + System.Collections.Generic.EqualityComparer<DateTimeOffset>.Default.GetHashCode(lastContactUtc);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<TimeSpan>.Default.GetHashCode(silenceThreshold);
        return hash;
    }

    public bool Equals(ServerContactObserved? other)
    {
        return (object)this == other || (base.Equals((TunnelEvent?)other) && System.Collections.Generic.EqualityComparer<DateTimeOffset>.Default.Equals(lastContactUtc, other.lastContactUtc) && System.Collections.Generic.EqualityComparer<TimeSpan>.Default.Equals(silenceThreshold, other.silenceThreshold));
    }
}
