using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands;

internal sealed class AccessServeSettings : AccessSettings
{
    [CommandOption("--monitor")]
    [Description("Show interactive TUI monitor (default: on)")]
    [DefaultValue(true)]
    public bool Monitor { get; init; } = true;
}
