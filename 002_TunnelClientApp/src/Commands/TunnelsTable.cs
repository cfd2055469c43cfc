using Tunnel.ClientCore.Licensing;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Commands;

/// <summary>
/// The agent's view of the tunnels it may serve — one row per tunnel, grouped by licence. Pure, so it is
/// tested without a terminal or a network behind it.
/// </summary>
internal static class TunnelsTable
{
    public static readonly string[] Headers = ["Licence", "Tunnel id", "Primary", "Name", "Address"];

    /// <summary>
    /// Licence-first rows, primary first within each licence.
    /// </summary>
    public static IReadOnlyList<string[]> BuildRows(IEnumerable<LicenseEndpointInfo> licenses) =>
        licenses.SelectMany(licence => (licence.Tunnels ?? [])
                .OrderByDescending(tunnel => tunnel.IsPrimary)
                .Select(tunnel => new[]
                {
                    $"{LicenseMask.Mask(licence.LicenseSecret)} ({licence.Plan})",
                    tunnel.TunnelId.ToString(),
                    tunnel.IsPrimary ? "yes" : "-",
                    string.IsNullOrWhiteSpace(tunnel.Name) ? "-" : tunnel.Name,
                    string.IsNullOrWhiteSpace(tunnel.PublicUrl) ? "-" : tunnel.PublicUrl,
                }))
            .ToList();
}
