/*
 * Failure reasons for access setup, carried by AccessSetupException when registration or service
 * lookup stops.
 */
namespace Tunnel.ClientApp.Access;

internal enum AccessSetupError
{
    LicenceNotActivated,
    NoLicences,
    CabinetMismatch,
    RegistrationRequired,
    RegistrationIncomplete,
    SshNotConfigured
}
