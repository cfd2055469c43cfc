using Spectre.Console;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientCore.Identity;

namespace Tunnel.ClientApp.Commands;

/// <summary>
/// Forgets the licence keys this computer stored locally.
/// The tunnel no longer starts from the cabinet until a key is run with once more.
/// </summary>
internal sealed class LogoutCommand : Command
{
    /// <inheritdoc />
    public override int Execute(CommandContext context)
    {
        // Forget the local account session before the stored licence keys.
        try
        {
            new Tunnel.ClientCore.Access.AccessStateStore(CliAutoTunnel.StateDirectory).ForgetAccount();
        }
        catch (IOException)
        {
            AnsiConsole.MarkupLine("[red]Could not remove the local account session.[/]");
            return 1;
        }
        catch (UnauthorizedAccessException)
        {
            AnsiConsole.MarkupLine("[red]Could not remove the local account session.[/]");
            return 1;
        }

        return Run(CliAutoTunnel.LicenseKeys, AnsiConsole.Console);
    }

    /// <summary>
    /// Deletes every stored licence key, so a stale or shared key is forgotten along with the
    /// fact that its tunnels were ever started from the cabinet.
    /// </summary>
    internal static int Run(FileLicenseKeyStore store, IAnsiConsole console)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(console);

        LicenseKeyForgetResult result;
        try
        {
            result = store.ForgetAll();
        }
        catch (IOException)
        {
            console.MarkupLine("[red]Could not remove the stored licence keys.[/] Check the permissions of the zenlezo folder in your home directory and try again.");
            return 1;
        }
        catch (UnauthorizedAccessException)
        {
            console.MarkupLine("[red]Could not remove the stored licence keys.[/] Check the permissions of the zenlezo folder in your home directory and try again.");
            return 1;
        }

        var deleted = result.Deleted;
        if (!result.AllRemoved)
        {
            // Failing silently could tell the user the key is gone while it is still there.
            console.MarkupLine(
                $"[red]Removed {deleted} stored licence key(s), but {result.FailedFiles.Count} file(s) could not be removed.[/] " +
                "Close any other zenlezo, check the permissions of the zenlezo folder in your home directory and run zenlezo logout again.");
            return 1;
        }

        console.MarkupLine(deleted == 0
            ? "No licence key is stored on this computer. Nothing to remove."
            : $"Removed {deleted} stored licence key(s). This computer's tunnels can no longer be started from the cabinet until you run a tunnel with a key again.");
        return 0;
    }
}
