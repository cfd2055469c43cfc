using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands;

internal sealed class AccessRegisterSettings : AccessSettings
{
    [CommandOption("--name <NAME>")]
    [Description("Machine name in your account (default: asked, suggesting this computer's name)")]
    public string? Name { get; init; }

    [CommandOption("-l|--local <ADDRESS>")]
    [Description("Local SSH server in host:port format (default: localhost:22)")]
    public string? Local { get; init; }

    [CommandOption("--license <LICENSE>")]
    [Description("Licence to serve SSH under (default: chosen from this machine's licences)")]
    public string? License { get; init; }
}
