using Tunnel.ClientCore.Identity;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Configuration;

/// <summary>
/// The per-user state this CLI keeps in the home directory: the account session, the machine identity
/// and the licence keys remembered for starting tunnels from the cabinet.
/// </summary>
internal static class CliAutoTunnel
{
    /// <summary><c>~/.xtunnel</c>, the folder that also holds the tunnel set and the SSH access files.</summary>
    public static string StateDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".xtunnel");

    /// <summary>The licence keys stored under <see cref="StateDirectory"/> (<c>credentials/*.key</c>).</summary>
    public static FileLicenseKeyStore LicenseKeys => new(StateDirectory);

    /// <summary>
    /// The auto-tunnel slot a tunnel of this computer reconnects through, so a restart comes back to the same
    /// tunnel and address: the one named <paramref name="name"/> (<c>--name</c>, a tunnel-set entry), or the one for
    /// this protocol and backend (<c>http:localhost:3000</c>).
    /// </summary>
    public static IAutoTunnelIdentity ForTarget(string? name, SessionProtocol protocol, string host, int port) =>
        new FileAutoTunnelIdentity(StateDirectory, name ?? $"{protocol.ToString().ToLowerInvariant()}:{host}:{port}");
}
