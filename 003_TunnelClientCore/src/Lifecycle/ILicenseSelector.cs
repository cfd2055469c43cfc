namespace Tunnel.ClientCore.Lifecycle;

using Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// Selects a license endpoint from a list.
/// </summary>
public interface ILicenseSelector
{
  /// <summary>
  /// Select a license endpoint from the available list.
  /// </summary>
  LicenseEndpointInfo? SelectLicense(
      List<LicenseEndpointInfo> availableLicenses,
      bool interactive = true,
      bool suppressConsoleOutput = false);

  /// <summary>
  /// Interactive confirmation for replacing an active tunnel.
  /// </summary>
  /// <param name="endpoint">Human-readable endpoint (host:port).</param>
  /// <returns>True if user confirms replacement.</returns>
  bool ConfirmReplaceBusy(string endpoint);
}
