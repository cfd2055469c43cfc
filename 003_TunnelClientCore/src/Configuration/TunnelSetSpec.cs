namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// A tunnel set: the tunnels <c>xtunnel start</c> runs, as stored in the tunnel-set YAML.
/// </summary>
public sealed record TunnelSetSpec
{
    public int Version { get; init; } = 1;

    public TunnelSetDefaults? Defaults { get; init; }

    public IReadOnlyList<TunnelSpec> Tunnels { get; init; } = [];

    /// <summary>
    /// Gives every tunnel without a licence the default licence.
    /// </summary>
    public TunnelSetSpec WithDefaultsApplied() => Defaults?.License is not { } license
        ? this
        : this with { Tunnels = Tunnels.Select(t => t.License is null ? t with { License = license } : t).ToArray() };

    /// <summary>
    /// Throws <see cref="TunnelSetSpecException"/> for the first rule the set breaks. A set about
    /// to run (<paramref name="requireLicense"/>) also needs a licence for every tunnel.
    /// </summary>
    public void Validate(bool requireLicense)
    {
        if (Version != 1)
            throw new TunnelSetSpecException($"Unsupported tunnel set version {Version}; expected 1.");
        if (Defaults?.TunnelPort is { } tunnelPort && tunnelPort is < 1 or > 65535)
            throw new TunnelSetSpecException($"defaults.tunnel-port {tunnelPort} is out of range (1-65535).");

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var ids = new HashSet<Guid>();
        foreach (var tunnel in Tunnels)
        {
            if (string.IsNullOrWhiteSpace(tunnel.Name))
                throw new TunnelSetSpecException("Every tunnel needs a name.");
            if (!names.Add(tunnel.Name))
                throw new TunnelSetSpecException($"Tunnel name '{tunnel.Name}' is used twice.");
            if (tunnel.TunnelId is { } id && (id == Guid.Empty || !ids.Add(id)))
                throw new TunnelSetSpecException($"Tunnel '{tunnel.Name}': tunnel-id {id} is empty or used twice.");
            if (tunnel.TcpPort is { } port && port is < 1 or > 65535)
                throw new TunnelSetSpecException($"Tunnel '{tunnel.Name}': tcp-port {port} is out of range (1-65535).");
            if (tunnel.MaxConcurrentTcpConnections < 0)
                throw new TunnelSetSpecException($"Tunnel '{tunnel.Name}': max-concurrent-tcp-connections must not be negative.");
            // A backend still holding a ${VAR} placeholder is checked once it is resolved.
            if (string.IsNullOrWhiteSpace(tunnel.Backend) ||
                (!tunnel.Backend.Contains("${", StringComparison.Ordinal) &&
                 !BackendAddress.IsParseable(tunnel.Backend, tunnel.Protocol, tunnel.TcpPort)))
                throw new TunnelSetSpecException($"Tunnel '{tunnel.Name}': backend '{tunnel.Backend}' is not 'host:port' or an http(s) URL.");
            if (requireLicense && string.IsNullOrWhiteSpace(tunnel.License ?? Defaults?.License))
                throw new TunnelSetSpecException($"Tunnel '{tunnel.Name}' has no licence; set defaults.license (e.g. ${{XTUNNEL_LICENSE}}).");
        }
    }
}
