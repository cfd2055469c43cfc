using Tunnel.ClientCore.Configuration;

namespace Tunnel.ClientApp.Configuration;

/// <summary>
/// The edits behind the <c>tunnel</c> commands. Each returns a new set and leaves the one it was given
/// untouched; a refused edit throws <see cref="TunnelSetSpecException"/> with the reason. Names are
/// compared case-insensitively, as the supervisor compares them.
/// </summary>
internal static class TunnelSetMutations
{
    public static TunnelSetSpec Add(TunnelSetSpec set, TunnelSpec tunnel)
    {
        if (Find(set, tunnel.Name) is not null)
            throw new TunnelSetSpecException($"A tunnel named '{tunnel.Name}' already exists.");

        return set with { Tunnels = [.. set.Tunnels, tunnel] };
    }

    public static TunnelSetSpec Remove(TunnelSetSpec set, string name)
    {
        var existing = Require(set, name);
        return set with { Tunnels = set.Tunnels.Where(t => !ReferenceEquals(t, existing)).ToArray() };
    }

    public static TunnelSetSpec Rename(TunnelSetSpec set, string oldName, string newName)
    {
        var existing = Require(set, oldName);
        if (string.IsNullOrWhiteSpace(newName))
            throw new TunnelSetSpecException("A tunnel name is required.");

        newName = newName.Trim();
        var clash = Find(set, newName);
        if (clash is not null && !ReferenceEquals(clash, existing))
            throw new TunnelSetSpecException($"A tunnel named '{newName}' already exists.");

        return Replace(set, existing, existing with { Name = newName });
    }

    /// <summary>Returns <paramref name="set"/> itself when the tunnel already has that state.</summary>
    public static TunnelSetSpec SetEnabled(TunnelSetSpec set, string name, bool enabled)
    {
        var existing = Require(set, name);
        return existing.Enabled == enabled ? set : Replace(set, existing, existing with { Enabled = enabled });
    }

    private static TunnelSpec? Find(TunnelSetSpec set, string name) =>
        set.Tunnels.FirstOrDefault(t => string.Equals(t.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    private static TunnelSpec Require(TunnelSetSpec set, string name) =>
        Find(set, name) ?? throw new TunnelSetSpecException($"No tunnel named '{name}' in the set.");

    private static TunnelSetSpec Replace(TunnelSetSpec set, TunnelSpec existing, TunnelSpec updated) =>
        set with { Tunnels = set.Tunnels.Select(t => ReferenceEquals(t, existing) ? updated : t).ToArray() };
}
