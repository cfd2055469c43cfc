namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// Whether a run may advertise the remote configuration capability for a tunnel.
/// </summary>
public interface IManagedConfigurationEligibility
{
    bool CanAdvertise(ManagedRunContext run, Guid tunnelId);
}
