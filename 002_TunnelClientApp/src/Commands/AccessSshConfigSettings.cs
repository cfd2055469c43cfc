using System.ComponentModel;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Ssh;

namespace Tunnel.ClientApp.Commands;

internal sealed class AccessSshConfigSettings : AccessSettings
{
    [CommandArgument(0, "<TARGET>")]
    [Description("Account machine and SSH login as user@machine")]
    public string Target { get; init; } = "";

    public override Spectre.Console.ValidationResult Validate() =>
        SshTarget.TryParse(Target, out _) ? base.Validate() : Spectre.Console.ValidationResult.Error("Use user@machine for SSH.");
}
