using Tunnel.ClientCore.Identity;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.RemoteStart;

/// <summary>
/// This computer, read from its own enrolled state: its machine identity, its enrolled
/// licence keys, and the tunnels the local registry knows for each.
/// </summary>
public sealed class ThisComputer
{
    ThisComputer(Guid machineId, string machineName, IReadOnlyList<StoredLicenseKey> keys, IReadOnlyList<KnownSlotTunnel> tunnels)
    {
        MachineId = machineId;
        MachineName = machineName;
        Keys = keys;
        Tunnels = tunnels;
    }

    public Guid MachineId { get; }
    public string MachineName { get; }
    public IReadOnlyList<StoredLicenseKey> Keys { get; }
    public IReadOnlyList<KnownSlotTunnel> Tunnels { get; }

    /// True when any enrolled key holds a known tunnel.
    public bool HasAnythingToOffer => Tunnels.Count > 0;

    /// Read the enrolled state at <paramref name="stateDirectory" />: every stored key that
    /// holds at least one known tunnel, and those tunnels, leaving out SSH private-key slots.
    /// The machine id is only read (or created) when there is a tunnel to report.
    public static ThisComputer Read(string stateDirectory, Func<string>? machineName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stateDirectory);

        var keys = new List<StoredLicenseKey>();
        var tunnels = new List<KnownSlotTunnel>();
        foreach (var key in new FileLicenseKeyStore(stateDirectory).ReadAll())
        {
            var slots = FileAutoTunnelIdentity.ReadKnownTunnels(stateDirectory, key.LicenceKeyHash)
                .Where(t => !t.Slot.StartsWith("ssh-private:", StringComparison.Ordinal))
                .ToArray();
            if (slots.Length == 0) continue;
            keys.Add(key);
            tunnels.AddRange(slots);
        }

        var machineId = tunnels.Count > 0 ? MachineIdentity.GetOrCreate(stateDirectory) : Guid.Empty;
        return new ThisComputer(machineId, machineName is null ? Environment.MachineName : machineName(), keys, tunnels);
    }

    /// The enrolled key a tunnel pairs with.
    public StoredLicenseKey KeyFor(KnownSlotTunnel tunnel)
    {
        ArgumentNullException.ThrowIfNull(tunnel);
        return Keys.First(key => string.Equals(key.LicenceKeyHash, tunnel.LicenceKeyHash, StringComparison.Ordinal));
    }

    public PresencePollRequest CreatePresencePoll(SessionProtocol protocol = SessionProtocol.Binary)
        => PresencePoll.Create(MachineId, MachineName, Tunnels.Select(tunnel => tunnel.TunnelId), protocol);
}
