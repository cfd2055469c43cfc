using Tunnel.ClientApp.Licensing;
using Tunnel.ClientCore.ViewModel;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Wizard;

/// <summary>Builds the licence menus the wizard renders: one entry per licence, or one per alias of a licence.</summary>
internal static class WizardLicenseMenuModelBuilder
{
    public static WizardLicenseMenu Build(IEnumerable<LicenseEndpointInfo> licenses, WizardMenuKind kind)
    {
        var title = kind switch
        {
            WizardMenuKind.Http => "Select a license for the HTTP tunnel:",
            WizardMenuKind.Tcp => "Select a license for the TCP tunnel:",
            _ => "Select the license for SSH access:"
        };
        var items = licenses
            .OrderByDescending(l => l.IsDefault)
            .Select(l => new WizardLicenseMenuItem(l.LicenseSecret, InteractiveLicenseSelector.FormatLicenseChoice(l) + $" [{l.TunnelStatus}]"))
            .ToList();
        return new WizardLicenseMenu(title, kind, items);
    }

    public static WizardLicenseMenu BuildForAliases(LicenseEndpointInfo license, string title)
    {
        var items = (license.Addresses ?? [])
            .Select(address => new WizardLicenseMenuItem(license.LicenseSecret, address.ToDisplayString()))
            .ToList();
        return new WizardLicenseMenu(title, WizardMenuKind.Http, items);
    }
}
