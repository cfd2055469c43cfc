namespace Tunnel.ClientCore.ViewModel;

/// <summary>
/// Represents the active menu type.
/// </summary>
public enum WizardMenuKind
{
    Http,
    Tcp,
    ServerAccessRegistration
}
