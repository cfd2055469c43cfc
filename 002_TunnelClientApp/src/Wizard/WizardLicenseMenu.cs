using Tunnel.ClientCore.ViewModel;

namespace Tunnel.ClientApp.Wizard;

/// <summary>A licence menu as the wizard shows it: its title, what it is chosen for, and its entries.</summary>
internal sealed record WizardLicenseMenu(string Title, WizardMenuKind Kind, IReadOnlyList<WizardLicenseMenuItem> Items);
