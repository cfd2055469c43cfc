using System;
using Tunnel.ClientCore.Observability;

namespace Tunnel.ClientCore.Events;

/// <summary>
/// One forwarded HTTP request finished. Carries the already-classified outcome verdict
/// (category, icon and label), so consumers render it instead of re-deriving it from the raw status code.
/// </summary>
public sealed record HttpRequestOutcomeReported : TunnelEvent
{
    private readonly Guid requestId;
    private readonly string method;
    private readonly string path;
    private readonly RequestOutcomeCategory category;
    private readonly string icon;
    private readonly string statusText;
    private readonly TimeSpan elapsed;
    private readonly int? statusCode;
    private readonly long? bytesOut;

    protected override System.Type EqualityContract => typeof(HttpRequestOutcomeReported);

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

    public required string Path
    {
        get => path;
        init => path = value;
    }

    /// <summary>The verdict bucket for <see cref="StatusCode"/> / connection failure.</summary>
    public required RequestOutcomeCategory Category
    {
        get => category;
        init => category = value;
    }

    /// <summary>The verdict icon.</summary>
    public required string Icon
    {
        get => icon;
        init => icon = value;
    }

    /// <summary>The verdict's human label, e.g. <c>upstream asleep</c>.</summary>
    public required string StatusText
    {
        get => statusText;
        init => statusText = value;
    }

    public required TimeSpan Elapsed
    {
        get => elapsed;
        init => elapsed = value;
    }

    /// <summary>The upstream status code, or <c>null</c> when there is no single completed response.</summary>
    public int? StatusCode
    {
        get => statusCode;
        init => statusCode = value;
    }

    /// <summary>Response body bytes; <c>null</c> when unknown.</summary>
    public long? BytesOut
    {
        get => bytesOut;
        init => bytesOut = value;
    }

    public override string ToString()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(nameof(HttpRequestOutcomeReported));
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
        builder.Append(", Category = ");
        builder.Append(Category.ToString());
        builder.Append(", Icon = ");
        builder.Append(Icon);
        builder.Append(", StatusText = ");
        builder.Append(StatusText);
        builder.Append(", Elapsed = ");
        builder.Append(Elapsed.ToString());
        builder.Append(", StatusCode = ");
        builder.Append(StatusCode.ToString());
        builder.Append(", BytesOut = ");
        builder.Append(BytesOut.ToString());
        return true;
    }

    public override int GetHashCode()
    {
        var hash = (base.GetHashCode() * -1521134295) + System.Collections.Generic.EqualityComparer<Guid>.Default.GetHashCode(requestId);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(method);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(path);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<RequestOutcomeCategory>.Default.GetHashCode(category);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(icon);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(statusText);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<TimeSpan>.Default.GetHashCode(elapsed);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<int?>.Default.GetHashCode(statusCode);
        hash = (hash * -1521134295) + System.Collections.Generic.EqualityComparer<long?>.Default.GetHashCode(bytesOut);
        return hash;
    }

    public bool Equals(HttpRequestOutcomeReported? other)
    {
        return (object)this == other || (base.Equals((TunnelEvent?)other) && System.Collections.Generic.EqualityComparer<Guid>.Default.Equals(requestId, other.requestId) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(method, other.method) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(path, other.path) && System.Collections.Generic.EqualityComparer<RequestOutcomeCategory>.Default.Equals(category, other.category) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(icon, other.icon) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(statusText, other.statusText) && System.Collections.Generic.EqualityComparer<TimeSpan>.Default.Equals(elapsed, other.elapsed) && System.Collections.Generic.EqualityComparer<int?>.Default.Equals(statusCode, other.statusCode) && System.Collections.Generic.EqualityComparer<long?>.Default.Equals(bytesOut, other.bytesOut));
    }
}
