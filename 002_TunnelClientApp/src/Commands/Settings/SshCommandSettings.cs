/*
 * Holds the options for the ssh command. One positional target is either a numeric local port to
 * publish or a machine to reach through the account. Validate makes sure the flags describe a
 * single mode, then hands the tunnel-id and force check to the base class.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Ssh;
using Tunnel.ClientCore.Access;

namespace Tunnel.ClientApp.Commands.Settings;

internal sealed class SshCommandSettings : TcpLikeCommandSettings
{
    /// <summary>
    /// Holds the fallback port. The init accessor can replace it, but a numeric Target still wins.
    /// </summary>
    private readonly int _port = 22;

    [CommandArgument(0, "[TARGET]")]
    [Description("Public local SSH port (default: 22), or account machine to connect to")]
    public string? Target { get; init; }

    public override int Port
    {
        // A numeric Target is the port: "2222" gives 2222. A null or non-numeric target, such as
        // "alice@box", gives _port. A negative number like "-5" also parses and is then rejected
        // by the range check.
        get => int.TryParse(Target, out var parsed) ? parsed : _port;
        init => _port = value;
    }

    /// <summary>
    /// True only for a non-numeric target, which is the machine-name form.
    /// </summary>
    public bool IsAccountConnection => Target is not null && !int.TryParse(Target, out _);

    [CommandOption("--proxy-machine <TUNNEL-ID>")]
    [Description("OpenSSH ProxyCommand transport for an account SSH service")]
    public string? ProxyMachine { get; init; }

    [CommandOption("--cabinet-url <URL>")]
    [Description("Account API URL for machine-name SSH")]
    public string? CabinetUrl { get; init; }

    [CommandOption("--public")]
    [Description("Compatibility option: the default mode already publishes a public TCP port")]
    public bool Public { get; init; }

    [CommandOption("--private")]
    [Description("Serve SSH privately through the relay; no public TCP port")]
    public bool Private { get; init; }

    [CommandOption("--access-file <FILE>")]
    [Description("Write the private connection file here (default: ~/.xtunnel/ssh/<name-or-target>-<tunnel-id>.json)")]
    public string? AccessFile { get; init; }

    [CommandOption("--connect <FILE>")]
    [Description("Open an SSH session using a private connection file and your installed OpenSSH")]
    public string? Connect { get; init; }

    [CommandOption("--proxy <FILE>")]
    [Description("ProxyCommand transport: private SSH bytes on stdin/stdout")]
    public string? Proxy { get; init; }

    [CommandOption("--print-config <FILE>")]
    [Description("Print an OpenSSH config entry for ssh, scp, sftp and rsync")]
    public string? PrintConfig { get; init; }

    [CommandOption("-u|--user <USER>")]
    [Description("SSH login for --connect (default: OpenSSH configuration)")]
    public string? User { get; init; }

    [CommandOption("-i|--identity <FILE>")]
    [Description("SSH identity file for --connect")]
    public string? Identity { get; init; }

    [CommandOption("--ssh-config <FILE>")]
    [Description("OpenSSH configuration file for --connect (-F)")]
    public string? SshConfig { get; init; }

    [CommandOption("--command <COMMAND>")]
    [Description("Run a remote command with --connect instead of opening an interactive shell")]
    public string? Command { get; init; }

    public override Spectre.Console.ValidationResult Validate()
    {
        // A proxy machine counts as an account connection even though it has no positional target.
        var accountConnection = IsAccountConnection || ProxyMachine is not null;
        if (CabinetUrl is not null)
        {
            // The cabinet URL only has meaning for account SSH. ValidateBaseUri reports a bad URL
            // by throwing ArgumentException.
            if (!accountConnection) return Spectre.Console.ValidationResult.Error("--cabinet-url requires account SSH.");
            try { AccessApiClient.ValidateBaseUri(CabinetUrl); }
            catch (ArgumentException) { return Spectre.Console.ValidationResult.Error("Invalid account API URL."); }
        }

        // Counts each exclusive mode. For example, --private with alice@box counts 2 and fails.
        var modes = (Private ? 1 : 0) + (Connect is not null ? 1 : 0) + (Proxy is not null ? 1 : 0) + (PrintConfig is not null ? 1 : 0) + (accountConnection ? 1 : 0);
        // --public only restates the default, so it is rejected as soon as any other mode is
        // present.
        if (modes > 1 || (Public && modes > 0)) return Spectre.Console.ValidationResult.Error("Choose one SSH mode: public (default), --private, --connect, --proxy or --print-config.");
        if (Port is <= 0 or > 65535) return Spectre.Console.ValidationResult.Error("SSH port must be between 1 and 65535.");
        if (AccessFile is not null && !Private) return Spectre.Console.ValidationResult.Error("--access-file requires --private.");
        // The login options are also accepted with a machine-name target, but not with
        // --proxy-machine alone.
        if ((User is not null || Identity is not null || Command is not null || SshConfig is not null) && Connect is null && !IsAccountConnection)
            return Spectre.Console.ValidationResult.Error("--user, --identity, --ssh-config and --command require --connect.");
        // Control characters in the login name are rejected along with a blank one.
        if (User is not null && (string.IsNullOrWhiteSpace(User) || User.Any(char.IsControl)))
            return Spectre.Console.ValidationResult.Error("Invalid SSH user.");
        if (IsAccountConnection && !SshTarget.TryParse(Target!, out _)) return Spectre.Console.ValidationResult.Error("Use a local port or user@machine for SSH.");
        // The proxy machine must be a non-empty GUID and cannot be combined with a positional
        // target.
        if (ProxyMachine is not null && (!Guid.TryParse(ProxyMachine, out var machineId) || machineId == Guid.Empty || Target is not null))
            return Spectre.Console.ValidationResult.Error("--proxy-machine requires a service UUID and no positional target.");

        // --private is left out here, so private publishing can still take the licence and tunnel
        // options.
        var privateMode = Connect is not null || Proxy is not null || PrintConfig is not null || accountConnection;
        // Each option is compared with its default, so giving an option explicitly with its
        // default value is not detected.
        if (privateMode && (Port != 22 || Local is not null || License is not null || TunnelId is not null || Name is not null
            || Force || Allow is not null || Region is not null || TunnelHost is not null || TunnelPort.HasValue || EnableCircuitBreaker || Monitor != true || OutputMode != "human" || LogFormat != "text" || Inspect != "meta"))
            return Spectre.Console.ValidationResult.Error("Tunnel publishing options cannot be used with a private SSH connection file.");

        // Reached only when every SSH check passes; the base then checks --tunnel-id and --force
        // together.
        return base.Validate();
    }
}
