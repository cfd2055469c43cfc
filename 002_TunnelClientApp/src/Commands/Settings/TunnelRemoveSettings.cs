/*
 * Holds the name of the set entry to remove, plus the inherited --config option.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

/// <summary>
/// Settings for <c>tunnel remove NAME</c>.
/// </summary>
internal sealed class TunnelRemoveSettings : TunnelSetCommandSettings
{
    /// <summary>
    /// Starts as an empty string until bound.
    /// </summary>
    [CommandArgument(0, "<NAME>")]
    [Description("Name of the tunnel to remove")]
    public string Name { get; init; } = string.Empty;
}
