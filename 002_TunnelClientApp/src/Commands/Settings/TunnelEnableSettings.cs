/*
 * Holds the name of the set entry to enable, plus the inherited --config option.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

/// <summary>
/// Settings for <c>tunnel enable NAME</c>.
/// </summary>
internal sealed class TunnelEnableSettings : TunnelSetCommandSettings
{
    /// <summary>
    /// Starts as an empty string until bound.
    /// </summary>
    [CommandArgument(0, "<NAME>")]
    [Description("Name of the tunnel in the set")]
    public string Name { get; init; } = string.Empty;
}
