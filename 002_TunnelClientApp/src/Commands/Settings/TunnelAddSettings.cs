/*
 * Holds the options for adding a named HTTP or TCP tunnel to the tunnel set. The --config option
 * is inherited. This class declares no validation of its own.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

/// <summary>
/// Settings for <c>tunnel add NAME --http PORT or --tcp PORT</c>.
/// </summary>
internal sealed class TunnelAddSettings : TunnelSetCommandSettings
{
    /// <summary>
    /// Starts as an empty string so the property is never null before binding.
    /// </summary>
    [CommandArgument(0, "<NAME>")]
    [Description("Unique tunnel name within the set")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, so an omitted option stays apart from any port given.
    /// </summary>
    [CommandOption("--http")]
    [Description("Local HTTP port to expose (mutually exclusive with --tcp)")]
    public int? Http { get; init; }

    [CommandOption("--tcp")]
    [Description("Local TCP port to expose (mutually exclusive with --http)")]
    public int? Tcp { get; init; }

    [CommandOption("--local")]
    [Description("Local backend host or host:port (default: localhost)")]
    public string? Local { get; init; }

    [CommandOption("-d|--domain")]
    [Description("Desired primary host for this tunnel (HTTP only)")]
    public string? Domain { get; init; }

    /// <summary>
    /// Kept as raw text; this class does not parse it.
    /// </summary>
    [CommandOption("--tunnel-id")]
    [Description("Bind this tunnel to a specific tunnel id of the licence (GUID, from the cabinet)")]
    public string? TunnelId { get; init; }

    /// <summary>
    /// Collects repeated values. The comma-separated form is described but not split here.
    /// </summary>
    [CommandOption("--allow")]
    [Description("Edge IP allowlist in CIDR form (repeatable, or comma-separated)")]
    public string[]? Allow { get; init; }

    [CommandOption("--enable-circuit-breaker")]
    [Description("Enable Circuit Breaker to protect the backend")]
    [DefaultValue(false)]
    public bool EnableCircuitBreaker { get; init; }
}
