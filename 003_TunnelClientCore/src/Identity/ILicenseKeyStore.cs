namespace Tunnel.ClientCore.Identity;

/// <summary>
/// Remembers a licence secret as a credential candidate for the process lifetime.
/// </summary>
public interface ILicenseKeyStore
{
	/// <summary>Store <paramref name="licenseSecret"/>.</summary>
	void Remember(string licenseSecret);
}
