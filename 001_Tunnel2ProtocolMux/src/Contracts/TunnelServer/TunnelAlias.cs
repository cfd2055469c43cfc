namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// One public address of a tunnel: its kind and host (with port where one applies), no scheme.
/// </summary>
public sealed class TunnelAlias
{
    public SessionProtocol Type { get; init; }
    public string Value { get; init; } = string.Empty;

    /// <summary>An HTTP alias as its https URL; any other alias as its value.</summary>
    public string ToDisplayString() => Type == SessionProtocol.Http ? $"https://{Value}" : Value;
}
