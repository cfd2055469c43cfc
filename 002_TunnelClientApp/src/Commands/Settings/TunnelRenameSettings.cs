/*
 * Holds the current and new names for renaming a set entry, with the inherited --config option.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

/// <summary>
/// Settings for <c>tunnel rename OLD NEW</c>.
/// </summary>
internal sealed class TunnelRenameSettings : TunnelSetCommandSettings
{
    /// <summary>
    /// Bound from position 0, before NewName.
    /// </summary>
    [CommandArgument(0, "<OLD>")]
    [Description("Current tunnel name")]
    public string OldName { get; init; } = string.Empty;

    /// <summary>
    /// Bound from position 1, after OldName.
    /// </summary>
    [CommandArgument(1, "<NEW>")]
    [Description("New tunnel name")]
    public string NewName { get; init; } = string.Empty;
}
