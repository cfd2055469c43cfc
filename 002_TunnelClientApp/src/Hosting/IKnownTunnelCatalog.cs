/*
 * Finds a known tunnel by id, with a nullable result, and lists all known ids.
 */
namespace Tunnel.ClientApp.Hosting;

internal interface IKnownTunnelCatalog
{
    KnownTunnel? Find(Guid tunnelId);
    IReadOnlyCollection<Guid> KnownTunnelIds();
}
