using System;
using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

internal abstract class TcpLikeCommandSettings : CommandSettings
{
    public abstract int Port { get; init; }

    /// <summary>
    /// Optional local host address in host:port format (e.g., "localhost:5432")
    /// </summary>
    [CommandOption("-l|--local")]
    [Description("Local address in host:port format (e.g., localhost:5432)")]
    public string? Local { get; init; }

    /// <summary>
    /// Unsupported option; the entry region follows the licence's zone.
    /// </summary>
    [CommandOption("-r|--region")]
    [Description("Not supported — the entry region follows the licence's zone. Passing this fails")]
    public string? Region { get; init; }

    /// <summary>
    /// Enable Circuit Breaker to protect backend.
    /// </summary>
    [CommandOption("--enable-circuit-breaker")]
    [Description("Enable Circuit Breaker to protect backend")]
    [DefaultValue(false)]
    public bool EnableCircuitBreaker { get; init; }

    /// <summary>
    /// Tunnel server host (development only)
    /// </summary>
    [CommandOption("--tunnel-host")]
    [Description("Tunnel server address (DEV ONLY)")]
    public string? TunnelHost { get; init; }

    /// <summary>
    /// Tunnel server mux port (development only)
    /// </summary>
    [CommandOption("--tunnel-port")]
    [Description("Tunnel server port (DEV ONLY)")]
    public int? TunnelPort { get; init; }

    /// <summary>
    /// License ID for paid protocols, e.g. lic-professional-1
    /// </summary>
    [CommandOption("--license")]
    [Description("Licensing Refactor: Specify license ID (e.g., lic-professional-1)")]
    public string? License { get; init; }

    /// <summary>
    /// Explicit tunnel_id to launch under the licence.
    /// Omit to use the licence's primary tunnel.
    /// </summary>
    [CommandOption("--tunnel-id <GUID>")]
    [Description("Request a specific tunnel of this license (GUID). Omit to use the license's primary tunnel.")]
    public string? TunnelId { get; init; }

    /// <summary>
    /// Name this tunnel so that restarts come back to the same tunnel and URL.
    /// </summary>
    [CommandOption("--name <NAME>")]
    [Description("Remember this tunnel under NAME: restarts come back to the same tunnel and URL (default: the local target, e.g. http:localhost:3000)")]
    public string? Name { get; init; }

    /// <summary>
    /// Replace the licence's active tunnel (last launch wins).
    /// </summary>
    [CommandOption("--force")]
    [Description("Licensing Refactor: Replace active tunnel on this license (last launch wins)")]
    [DefaultValue(false)]
    public bool Force { get; init; }

    /// <summary>
    /// Edge IP allowlist. CIDR ranges, repeatable.
    /// </summary>
    [CommandOption("-a|--allow <CIDR>")]
    [Description("Restrict incoming connections to source IPs in these CIDRs (repeatable; e.g. -a 10.0.0.0/8 -a 192.168.1.0/24)")]
    public string[]? Allow { get; init; }

    /// <inheritdoc />
    public override Spectre.Console.ValidationResult Validate()
    {
        return TunnelIdOption.ValidateCombination(TunnelId, Force);
    }

    /// <summary>
    /// Flag to enable/disable TUI monitor mode
    /// Default: true (show TUI)
    /// Use --monitor=false to disable TUI and use plain logging
    /// </summary>
    [CommandOption("--monitor")]
    [Description("Show interactive TUI monitor (default: on)")]
    [DefaultValue(true)]
    public bool Monitor { get; init; } = true;

    /// <summary>
    /// Log format for service mode (text | json).
    /// </summary>
    [CommandOption("--log-format")]
    [Description("Log format for service mode: text (default) | json")]
    [DefaultValue("text")]
    public string LogFormat { get; init; } = "text";

    /// <summary>
    /// Event detail level (off | meta | full).
    /// off - no per-event detail; meta - default; full - detailed.
    /// </summary>
    [CommandOption("--inspect")]
    [Description("Event detail level: off | meta (default) | full")]
    [DefaultValue("meta")]
    public string Inspect { get; init; } = "meta";

    /// <summary>
    /// Output mode for CI/CD and headless environments.
    /// plain = stdout: only tunnel URL; stderr: logs.
    /// </summary>
    [CommandOption("--output-mode")]
    [Description("Output mode: human (default, TUI) | plain (stdout=URL, stderr=logs, for CI/CD)")]
    [DefaultValue("human")]
    public string OutputMode { get; init; } = "human";
}
