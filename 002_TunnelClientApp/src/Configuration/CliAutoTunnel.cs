using Tunnel.ClientCore.Identity;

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
}
