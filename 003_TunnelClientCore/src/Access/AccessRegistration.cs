namespace Tunnel.ClientCore.Access;

/// <summary>
/// This machine's enrolment for account SSH, kept by <see cref="AccessStateStore"/>: the machine and its agent credential,
/// the cabinet it is registered with, and the SSH service the cabinet assigned (its tunnel, backend and tunnel server).
/// </summary>
public sealed record AccessRegistration(
    Guid MachineId,
    Guid CredentialId,
    string CredentialSecret,
    string CabinetUrl,
    string Name,
    Guid? TunnelId,
    string BackendHost,
    int BackendPort,
    string TunnelHost,
    int TunnelPort);
