namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// The managed configuration a tunnel was launched with (<c>TunnelClientOptions.ManagedConfiguration</c>).
/// </summary>
public interface IManagedConfigurationSource
{
    /// <summary>The host process instance that launched the tunnel.</summary>
    Guid HostInstanceId { get; }

    /// <summary>The tunnel-set revision the tunnel was launched with.</summary>
    string LaunchRevision { get; }

    /// <summary>The tunnel's current protocol and backend, or null when it cannot be proven.</summary>
    ManagedConfigurationProjection? ReadProjection();
}
