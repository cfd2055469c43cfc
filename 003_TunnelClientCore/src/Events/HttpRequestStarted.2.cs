using System;

namespace Tunnel.ClientCore.Events;

/// <summary>
/// One forwarded HTTP request began.
/// </summary>
public sealed record HttpRequestStarted : TunnelEvent
{
    private readonly Guid requestId;
    private readonly string method;
    private readonly string path;

    protected override System.Type EqualityContract => typeof(HttpRequestStarted);

    public required Guid RequestId
    {
        get => requestId;
        init => requestId = value;
    }

    public required string Method
    {
        get => method;
        init => method = value;
    }

    /// <summary>The request path + query.</summary>
    public required string Path
    {
        get => path;
        init => path = value;
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(nameof(HttpRequestStarted));
        sb.Append(" { ");
        if (PrintMembers(sb)) { sb.Append(' '); }
        sb.Append('}');
        return sb.ToString();
    }

    protected override bool PrintMembers(System.Text.StringBuilder builder)
    {
        if (base.PrintMembers(builder)) { builder.Append(", "); }
        builder.Append("RequestId = ");
        builder.Append(RequestId.ToString());
        builder.Append(", Method = ");
        builder.Append(Method);
        builder.Append(", Path = ");
        builder.Append(Path);
        return true;
    }

    public override int GetHashCode()
    {
        var hash = (base.GetHashCode() * -1521134295) + System.Collections.Generic.EqualityComparer<Guid>.Default.GetHashCode(requestId);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(method);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(path);
        return hash;
    }

    public bool Equals(HttpRequestStarted? other)
    {
        return (object)this == other || (base.Equals((TunnelEvent?)other) && System.Collections.Generic.EqualityComparer<Guid>.Default.Equals(requestId, other.requestId) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(method, other.method) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(path, other.path));
    }
}
