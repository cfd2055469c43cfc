namespace Tunnel.ClientCore.Identity;

/// <summary>
/// Remembers a licence secret as a credential candidate for the process lifetime.
/// </summary>
public interface ILicenseKeyStore
{
	/// <summary>Store <paramref name="licenseSecret"/>.</summary>
	void Remember(string licenseSecret);

	/// <summary>Every stored secret that still matches the hash it is filed under, in a stable order.</summary>
	IReadOnlyList<StoredLicenseKey> ReadAll();

	/// <summary>Deletes every stored secret, reporting the files that could not be removed.</summary>
	LicenseKeyForgetResult ForgetAll();
}
