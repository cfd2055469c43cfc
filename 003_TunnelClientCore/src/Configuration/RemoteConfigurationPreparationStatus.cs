namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// The outcome of <see cref="RemoteConfigurationRequest.Prepare"/>.
/// </summary>
public enum RemoteConfigurationPreparationStatus
{
    Invalid,
    RevisionConflict,
    ProtocolReplacementUnsupported,
    Prepared
}
