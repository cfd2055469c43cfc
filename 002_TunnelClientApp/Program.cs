using Tunnel.ClientApp.Cli;
using Tunnel.ClientApp.Commands;
using Tunnel.ClientApp.Configuration;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Infrastructure;

namespace Tunnel.ClientApp;

internal static class Program
{
    public static int Main(string[] args)
    {
        // The option surface is checked before Spectre parses: a misspelt long option is refused with a suggestion.
        var commandName = args.FirstOrDefault(arg => !arg.StartsWith('-'));
        var known = CliOptionSurface.LongOptionsFor(commandName);
        if (known is not null && UnknownOptionAdvisor.FindUnknown(args, known) is { } unknown)
        {
            Console.Error.WriteLine(UnknownOptionAdvisor.BuildMessage(unknown, commandName!, known));
            return 1;
        }

        PrepareContainerIdentity();
        return CliCommandRegistration.Build().Run(args);
    }

    /// <summary>
    /// In a container the hardware thumbprint is derived from a node id that the program must register before the
    /// first thumbprint is read; this CLI's node id is its machine identity in the state directory.
    /// </summary>
    internal static void PrepareContainerIdentity()
    {
        if (HardwareThumbprintProvider.IsContainerContext() && !HardwareThumbprintProvider.IsInitialized)
            HardwareThumbprintProvider.SetContainerNodeId(MachineIdentity.GetOrCreate(CliAutoTunnel.StateDirectory).ToString());
    }
}
