using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

/// <summary>
/// Settings for the 'start' command.
/// </summary>
internal sealed class StartCommandSettings : TunnelSetCommandSettings;
