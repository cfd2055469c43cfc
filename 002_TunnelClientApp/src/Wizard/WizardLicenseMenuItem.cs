namespace Tunnel.ClientApp.Wizard;

/// <summary>One entry of a licence menu. <see cref="LicenseId"/> carries the licence secret, the value the
/// handshake and the access registration name the licence by; <see cref="Label"/> is what the user reads.</summary>
internal sealed record WizardLicenseMenuItem(string LicenseId, string Label);
