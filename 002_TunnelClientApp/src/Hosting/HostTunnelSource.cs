/*
 * Where a host tunnel was started from: command line, wizard or cabinet.
 */
namespace Tunnel.ClientApp.Hosting;

internal enum HostTunnelSource
{
    CommandLine,
    Wizard,
    Cabinet
}
