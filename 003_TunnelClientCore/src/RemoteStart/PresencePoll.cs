using Tunnel.ClientCore.Infrastructure;
using Tunnel.ClientCore.Handshake;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.RemoteStart;

/// <summary>
/// The control stream's presence poll. It IS a handshake, shaped so the server can tell it
/// apart, carrying this device's machine id and the tunnel ids it knows. A pure function of
/// its inputs; the transport (writing the request, reading the reply) lives elsewhere, same
/// split as <see cref="HandshakePayloadFactory" />.
/// </summary>
public static class PresencePoll
{
    public static PresencePollRequest Create(
        Guid machineId,
        string machineName,
        IEnumerable<Guid> knownTunnelIds,
        SessionProtocol protocol = SessionProtocol.Binary)
    {
        if (machineId == Guid.Empty)
            throw new ArgumentException("A presence poll needs a machine id.", nameof(machineId));
        ArgumentNullException.ThrowIfNull(knownTunnelIds);

        // Distinct + sorted so two polls with the same inputs carry the same ids. Empty ids
        // never leave the machine.
        var ids = knownTunnelIds.Where(id => id != Guid.Empty).Distinct().OrderBy(id => id).ToArray();
        var handshake = HandshakePayloadFactory.CreatePresencePoll(
            HardwareThumbprintProvider.GetThumbprint(),
            protocol,
            machineId,
            string.IsNullOrWhiteSpace(machineName) ? "unknown" : machineName.Trim(),
            ids);
        return new PresencePollRequest(handshake);
    }
}
