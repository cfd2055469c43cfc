using Spectre.Console;
using Spectre.Console.Cli;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Handshake;
using Tunnel2.Protocol.Mux;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Commands;

/// <summary>
/// Prints the client and protocol versions; contacts nothing.
/// </summary>
internal sealed class VersionCommand : Command
{
    public override int Execute(CommandContext context)
    {
        var handshake = HandshakePayloadFactory.Create(string.Empty, null, SessionProtocol.Http);
        AnsiConsole.WriteLine($"xtunnel {ClientReleaseInfo.Version ?? "(unstamped)"}");
        AnsiConsole.WriteLine($"Client version: {handshake.ClientVersion}");
        AnsiConsole.WriteLine($"Protocol version: mux {MuxDefaults.CreateMultiplexingOptions().ProtocolMajorVersion}");
        return 0;
    }
}
