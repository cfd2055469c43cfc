namespace Tunnel.ClientCore.Events;

/// <summary>Per-line log feed entry.</summary>
public sealed record LogMessageReceived : TunnelEvent
{
    private readonly string level;
    private readonly string message;

    protected override System.Type EqualityContract => typeof(LogMessageReceived);

    public required string Level
    {
        get => level;
        init => level = value;
    }

    public required string Message
    {
        get => message;
        init => message = value;
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(nameof(LogMessageReceived));
        sb.Append(" { ");
        if (PrintMembers(sb)) { sb.Append(' '); }
        sb.Append('}');
        return sb.ToString();
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder)) { builder.Append(", "); }
        builder.Append("Level = ");
        builder.Append(Level);
        builder.Append(", Message = ");
        builder.Append(Message);
        return true;
    }

    public override int GetHashCode()
    {
        var hash = (base.GetHashCode() * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(level);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(message);
        return hash;
    }

    public bool Equals(LogMessageReceived? other)
    {
        return (object)this == other || (base.Equals((TunnelEvent?)other) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(level, other.level) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(message, other.message));
    }
}
