using Spectre.Console;

namespace Tunnel.ClientApp.Wizard;

/// <summary>Asks the user for one entry of a licence menu on the terminal.</summary>
internal sealed class LicenseSelectionWizard
{
    public WizardLicenseMenuItem? Select(WizardLicenseMenu menu) =>
        new WizardRenderer().RenderLicenseMenu(menu, AnsiConsole.Console, CancellationToken.None);
}
