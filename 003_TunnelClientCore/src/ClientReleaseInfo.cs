using System.Reflection;

namespace Tunnel.ClientCore;

/// <summary>
/// The release version stamped into the executable at build time
/// (<c>AssemblyMetadata("ReleaseVersion", ...)</c>); null for an unstamped build.
/// </summary>
public static class ClientReleaseInfo
{
    public static string? Version { get; } = (Assembly.GetEntryAssembly() ?? typeof(ClientReleaseInfo).Assembly)
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .FirstOrDefault(a => a.Key == "ReleaseVersion")?.Value;
}
