using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

/// <summary>
/// Settings for 'tunnels' command: list active tunnel sessions from server
/// </summary>
internal sealed class TunnelsCommandSettings : CommandSettings
{
    /// <summary>
    /// Tunnel server host
    /// </summary>
    [CommandOption("--tunnel-host <HOST>")]
    [Description("Tunnel server host (default: relay.example)")]
    public string? TunnelHost { get; init; }

    /// <summary>
    /// Tunnel server port
    /// </summary>
    [CommandOption("--tunnel-port <PORT>")]
    [Description("Tunnel server port (default: 12006)")]
    public int? TunnelPort { get; init; }

    /// <summary>
    /// Development only - skip TLS certificate validation
    /// </summary>
    [CommandOption("--insecure-tls")]
    [Description("Skip TLS certificate validation (dev/test only)")]
    [DefaultValue(false)]
    public bool InsecureTls { get; init; }
}
