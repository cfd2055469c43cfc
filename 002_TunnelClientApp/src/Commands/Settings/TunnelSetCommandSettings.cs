using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

/// <summary>
/// Common settings for 'tunnel' sub-commands.
/// Provides <c>--config</c> shared across <c>list/add/remove/enable/rename</c>.
/// </summary>
internal class TunnelSetCommandSettings : CommandSettings
{
    /// <summary>
    /// Path to the config file.
    /// Default: $XTUNNEL_CONFIG_FILE, else ~/.xtunnel/tunnels.yml.
    /// </summary>
    [CommandOption("-c|--config")]
    [Description("Path to the tunnel-set file (default: $XTUNNEL_CONFIG_FILE, else ~/.xtunnel/tunnels.yml)")]
    public string? Config { get; init; }
}
