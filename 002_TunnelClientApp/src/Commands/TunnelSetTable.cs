using Tunnel.ClientCore.Configuration;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Commands;

/// <summary>
/// The rows of <c>tunnel list</c> — one per configured tunnel, in file order. Pure, like
/// <see cref="TunnelsTable"/>.
/// </summary>
internal static class TunnelSetTable
{
    public static readonly string[] Headers = ["Name", "Protocol", "Backend", "Domain", "Tunnel id", "Allow", "State"];

    public static IReadOnlyList<string[]> BuildRows(TunnelSetSpec set) =>
        set.Tunnels.Select(tunnel => new[]
            {
                tunnel.Name,
                tunnel.Protocol == SessionProtocol.Tcp ? "tcp" : "http",
                tunnel.Backend,
                string.IsNullOrWhiteSpace(tunnel.Domain) ? "-" : tunnel.Domain,
                tunnel.TunnelId?.ToString() ?? "-",
                tunnel.Allow is { Count: > 0 } ? string.Join(", ", tunnel.Allow) : "-",
                tunnel.Enabled ? "enabled" : "stopped",
            })
            .ToList();
}
