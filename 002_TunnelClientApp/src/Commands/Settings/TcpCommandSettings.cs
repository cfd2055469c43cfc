using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

/// <summary>
/// Settings for the 'tcp' command
/// </summary>
internal sealed class TcpCommandSettings : TcpLikeCommandSettings
{
    /// <summary>
    /// Port to tunnel
    /// </summary>
    [CommandArgument(0, "<PORT>")]
    [Description("Local port to tunnel (e.g., 5432)")]
    public override int Port { get; init; }
}
