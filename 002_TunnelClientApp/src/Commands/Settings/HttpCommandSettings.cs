using System.ComponentModel;
using Spectre.Console.Cli;

namespace Tunnel.ClientApp.Commands.Settings;

/// <summary>
/// Settings for the 'http' command
/// </summary>
internal sealed class HttpCommandSettings : TcpLikeCommandSettings
{
    [CommandArgument(0, "<PORT>")]
    [Description("Local HTTP port to tunnel (e.g., 3000)")]
    public override int Port { get; init; }

    [CommandOption("-d|--domain")]
    [Description("Desired primary host for this tunnel")]
    public string? Domain { get; init; }

    [CommandOption("--verbose")]
    [Description("Full request detail (same as --inspect full)")]
    public bool Verbose { get; init; }

    [CommandOption("-q|--quiet")]
    [Description("No live monitor")]
    public bool Quiet { get; init; }

    [CommandOption("--public-http-port")]
    [Description("Public HTTP port of the edge (DEV ONLY)")]
    public int? PublicHttpPort { get; init; }

    [CommandOption("--insecure-tls")]
    [Description("Skip TLS certificate validation (dev/test only)")]
    public bool InsecureTls { get; init; }

    [CommandOption("--history")]
    [Description("Number of recent requests kept for display")]
    [DefaultValue(15)]
    public int History { get; init; } = 15;

    [CommandOption("--backend-timeout")]
    [Description("Seconds to wait for the local backend's response (default 60)")]
    public int? BackendTimeout { get; init; }
}
