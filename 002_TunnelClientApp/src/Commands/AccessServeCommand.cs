/*
 * Serves the stored private SSH registration. It first requires a stored registration with a
 * tunnel id and, when a cabinet URL is given, checks that it matches the stored one, ignoring
 * trailing slashes. It then builds host options and runs the tunnel through TunnelCommandHost,
 * returning either the wrapper's error code or the tunnel's own exit code.
 */
using Spectre.Console.Cli;
using Tunnel.ClientApp.Access;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientCore.Access;

namespace Tunnel.ClientApp.Commands;

internal sealed class AccessServeCommand : AsyncCommand<AccessServeSettings>
{
    public override async Task<int> ExecuteAsync(CommandContext context, AccessServeSettings settings)
    {
        // The tunnel's exit code is captured by the closure because RunAsync only reports 0, 1 or
        // 130.
        var exitCode = 0;
        var result = await AccessCommandErrors.RunAsync(async ct =>
        {
            using var access = new AccountAccess(settings.CabinetUrl);
            var registration = access.Store.Registration ?? throw new AccessSetupException(AccessSetupError.RegistrationRequired);
            if (registration.TunnelId is null) throw new AccessSetupException(AccessSetupError.RegistrationIncomplete);
            if (settings.CabinetUrl is not null && registration.CabinetUrl.TrimEnd('/') != access.Cabinet.AbsoluteUri.TrimEnd('/')) throw new AccessSetupException(AccessSetupError.CabinetMismatch);
            // The live monitor is used only when the --monitor option is set and output goes to a
            // terminal rather than a redirect.
            var monitor = settings.Monitor && !Console.IsOutputRedirected;
            var options = AccountPrivateSshHost.Options(registration, access.Http, monitor, DevTls.InsecureFromEnvironment());
            exitCode = await TunnelCommandHost.RunAsync(options, monitor, "text", 15, name: registration.Name, ct: ct);
        });
        // A nonzero result from the wrapper (an error or cancellation) takes precedence; otherwise
        // the tunnel's own code is returned.
        return result != 0 ? result : exitCode;
    }
}
