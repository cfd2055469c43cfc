using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

/// <summary>
/// Settings for the 'register' command
/// </summary>
internal sealed class RegisterCommandSettings : CommandSettings
{
    [CommandArgument(0, "[KEY]")]
    [Description("Licence secret key from the cabinet")]
    public string? Key { get; init; }

    [CommandOption("--server-url <URL>")]
    [Description("Tunnel server API URL")]
    public string? ServerUrl { get; init; }

    [CommandOption("--force")]
    [Description("Rebind a licence bound to another computer (signs in first)")]
    public bool Force { get; init; }
}
