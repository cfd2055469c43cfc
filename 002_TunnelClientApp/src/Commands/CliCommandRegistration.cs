/*
 * Builds the xtunnel command tree for Spectre.Console.Cli. It registers the top-level tunnelling
 * commands (http, tcp, ssh), the account and support commands, and two branches, access and
 * tunnel, whose subcommands are scoped under the branch name. Configure only registers commands,
 * so it can be applied to any configurator. Build wraps it in a CommandApp and, when a console is
 * given, sends the app's output to that console.
 */
using Spectre.Console;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Commands.Settings;

namespace Tunnel.ClientApp.Commands;

internal static class CliCommandRegistration
{
    public static void Configure(IConfigurator config)
    {
        config.SetApplicationName("xtunnel");
        // With strict parsing, unknown options or leftover arguments are reported as errors
        // instead of being ignored.
        config.UseStrictParsing();

        config.AddCommand<HttpCommand>("http")
            .WithDescription("Forward local HTTP port to the internet (HTTP tunneling)");

        config.AddCommand<TcpCommand>("tcp")
            .WithDescription("Forward local TCP port to the internet (TCP tunneling)");

        config.AddCommand<SshCommand>("ssh")
            .WithDescription("Connect to user@machine, or share SSH (public by default; --private for legacy file access)");

        // Spectre requires each subcommand's settings type in a branch to be AccessSettings or
        // derived from it, so options declared on AccessSettings are accepted by every access
        // subcommand.
        config.AddBranch<AccessSettings>("access", access =>
        {
            access.SetDescription("Manage private SSH access to your account machines");
            access.AddCommand<AccessLoginCommand>("login").WithDescription("Sign in to your xtunnel account");
            access.AddCommand<AccessRegisterCommand>("register").WithDescription("Register this machine for private SSH");
            access.AddCommand<AccessServeCommand>("serve").WithDescription("Serve the registered private SSH service");
            access.AddCommand<AccessListCommand>("list").WithDescription("List machines available to your account");
            // ssh-config sits in the same branch, so it shares the access settings, including the
            // cabinet URL option.
            access.AddCommand<AccessSshConfigCommand>("ssh-config").WithDescription("Print a stable OpenSSH profile for ssh, scp, sftp and rsync");
        });

        // Aliases are additional names for the same command, so "v" runs VersionCommand.
        config.AddCommand<VersionCommand>("version")
            .WithDescription("Show client and protocol version")
            .WithAlias("v");

        // This top-level register is a separate command from "access register"; branch scoping
        // keeps the two names from clashing.
        config.AddCommand<RegisterCommand>("register")
            .WithDescription("Register client on tunnel2-server")
            .WithAlias("reg");

        config.AddCommand<DiagnosticDumpCommand>("diagnostic")
            .WithDescription("Print a diagnostic dump (version, platform, telemetry, live status) for support")
            .WithAlias("diag");

        config.AddCommand<LogoutCommand>("logout")
            .WithDescription("Forget the licence keys stored on this computer for starting tunnels from the cabinet");

        config.AddCommand<TunnelsCommand>("tunnels")
            .WithDescription("List the tunnels of your licences with their ids (for --tunnel-id)");

        config.AddCommand<StartCommand>("start")
            .WithDescription("Start every tunnel in the configured tunnel set (tunnels.yml)");

        // The tunnel branch edits the set that the top-level start command reads, and its
        // subcommands take TunnelSetCommandSettings or a type derived from it.
        config.AddBranch<TunnelSetCommandSettings>("tunnel", tunnel =>
        {
            tunnel.SetDescription("Manage the tunnel set used by `xtunnel start`");
            tunnel.AddCommand<TunnelAddCommand>("add").WithDescription("Add a tunnel to the set");
            tunnel.AddCommand<TunnelRemoveCommand>("rm").WithDescription("Remove a tunnel from the set");
            tunnel.AddCommand<TunnelRenameCommand>("rename").WithDescription("Rename a tunnel in the set");
            tunnel.AddCommand<TunnelListCommand>("list").WithDescription("List the tunnels in the set");
            tunnel.AddCommand<TunnelStopCommand>("stop").WithDescription("Stop serving traffic on this tunnel — its address and its tunnel are kept (applies on the next `start`)");
            tunnel.AddCommand<TunnelStartCommand>("start").WithDescription("Resume serving traffic on this tunnel (applies on the next `start`)");
        });
    }

    public static CommandApp Build(IAnsiConsole? console = null)
    {
        var app = new CommandApp();
        app.Configure(config =>
        {
            // When no console is given, Spectre uses its default console.
            if (console != null)
                config.ConfigureConsole(console);
            // The shared Configure is applied inside the app's configuration callback, after the
            // console has been set.
            Configure(config);
        });
        return app;
    }
}
