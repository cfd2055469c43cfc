using Tunnel.ClientApp.Cli;
using Tunnel.ClientApp.Commands;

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

        return CliCommandRegistration.Build().Run(args);
    }
}
