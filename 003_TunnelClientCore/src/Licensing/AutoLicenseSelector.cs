using Tunnel.ClientCore.Lifecycle;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Licensing;

/// <summary>
/// The headless <see cref="ILicenseSelector"/>: never prompts. Of the licences ready for a tunnel it
/// takes the default one, else the first; it never replaces a busy tunnel.
/// </summary>
public sealed class AutoLicenseSelector : ILicenseSelector
{
    public LicenseEndpointInfo? SelectLicense(
        List<LicenseEndpointInfo> availableLicenses,
        bool interactive = true,
        bool suppressConsoleOutput = false)
    {
        var ready = availableLicenses?.Where(l => l.TunnelStatus == TunnelStatus.Ready).ToList() ?? [];
        if (ready.Count == 0)
        {
            ConsoleHelper.WriteLine("[CLIENT LICENSE] No licence is ready: all are busy, disabled or expired", suppressConsoleOutput);
            return null;
        }

        var selected = ready.FirstOrDefault(l => l.IsDefault) ?? ready[0];
        ConsoleHelper.WriteLine($"[CLIENT LICENSE] Auto-selected licence: {LicenseMask.Mask(selected.LicenseSecret)} ({selected.Plan}) -> {selected.Endpoint}", suppressConsoleOutput);
        return selected;
    }

    public bool ConfirmReplaceBusy(string endpoint) => false;
}
