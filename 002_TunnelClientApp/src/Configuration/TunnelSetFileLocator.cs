namespace Tunnel.ClientApp.Configuration;

/// <summary>
/// Where the tunnel-set file lives: <c>--config</c>, else <c>$XTUNNEL_CONFIG_FILE</c>, else
/// <c>~/.xtunnel/tunnels.yml</c>.
/// </summary>
internal static class TunnelSetFileLocator
{
    /// <summary>Env-var that names the tunnel-set file when <c>--config</c> is not given.</summary>
    public const string EnvVarName = "XTUNNEL_CONFIG_FILE";

    public static string Resolve(string? config)
    {
        if (!string.IsNullOrWhiteSpace(config))
            return config;

        var fromEnvironment = Environment.GetEnvironmentVariable(EnvVarName);
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
            return fromEnvironment;

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".xtunnel", "tunnels.yml");
    }
}
