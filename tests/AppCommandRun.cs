using Spectre.Console;
using Tunnel.ClientApp.Commands;
using Xunit;

namespace Tunnel.Tests;

/// <summary>
/// Runs <c>xtunnel</c> arguments through the real command table, capturing what the commands print
/// (they write to the static <see cref="AnsiConsole"/>, which is swapped for the run).
/// </summary>
internal static class AppCommandRun
{
    public static async Task<(int Code, string Output)> RunAsync(params string[] args)
    {
        var writer = new StringWriter();
        var console = AnsiConsole.Create(new AnsiConsoleSettings
        {
            Ansi = AnsiSupport.No,
            ColorSystem = ColorSystemSupport.NoColors,
            Interactive = InteractionSupport.No,
            Out = new AnsiConsoleOutput(writer),
        });
        console.Profile.Width = 250;

        var previous = AnsiConsole.Console;
        AnsiConsole.Console = console;
        try
        {
            var code = await CliCommandRegistration.Build(console).RunAsync(args);
            return (code, writer.ToString());
        }
        finally
        {
            AnsiConsole.Console = previous;
        }
    }

    /// <summary>Sets environment variables for the length of a test; disposing restores them.</summary>
    public static IDisposable Environment(params (string Name, string? Value)[] values)
    {
        var saved = values.Select(v => (v.Name, System.Environment.GetEnvironmentVariable(v.Name))).ToArray();
        foreach (var (name, value) in values)
            System.Environment.SetEnvironmentVariable(name, value);
        return new Restore(saved);
    }

    private sealed class Restore((string Name, string? Value)[] saved) : IDisposable
    {
        public void Dispose()
        {
            foreach (var (name, value) in saved)
                System.Environment.SetEnvironmentVariable(name, value);
        }
    }
}

/// <summary>Tests that swap the static console or the process environment run alone.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class AppCommandCollection
{
    public const string Name = "xtunnel commands";
}
