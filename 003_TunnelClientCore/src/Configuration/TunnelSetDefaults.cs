namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// The <c>defaults</c> section of a tunnel set: values every tunnel takes unless it sets its own.
/// </summary>
public sealed record TunnelSetDefaults
{
    public string? License { get; init; }

    public string? TunnelHost { get; init; }

    public int? TunnelPort { get; init; }
}
