using Spectre.Console;
using Tunnel.ClientCore;

namespace Tunnel.ClientApp.Logging;

/// <summary>
/// Where a tunnel run's console log goes, for the life of the run: to the terminal (<c>--output-mode human</c>),
/// to stderr so that stdout carries only the machine-readable lines (<c>plain</c>), or nowhere while the
/// <c>--monitor</c> display owns the terminal; one JSON object per line with <c>--log-format json</c>.
/// Dispose restores the console.
/// </summary>
internal sealed class CliLogOutput : IDisposable
{
    private readonly TextWriter _stdout;

    private CliLogOutput(TextWriter stdout, IAnsiConsole terminal)
    {
        _stdout = stdout;
        Terminal = terminal;
    }

    /// <summary>The terminal itself (the process's stdout), for the monitor display.</summary>
    public IAnsiConsole Terminal { get; }

    public static CliLogOutput Apply(bool quiet, string logFormat, OutputMode outputMode)
    {
        var stdout = Console.Out;
        var terminal = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(stdout) });
        TextWriter log = quiet ? TextWriter.Null : outputMode == OutputMode.Plain ? Console.Error : stdout;
        if (string.Equals(logFormat, "json", StringComparison.OrdinalIgnoreCase) && !quiet)
        {
            log = new JsonLineWriter(log);
        }

        if (!ReferenceEquals(log, stdout))
        {
            Console.SetOut(log);
        }

        return new CliLogOutput(stdout, terminal);
    }

    public void Dispose()
    {
        Console.Out.Flush();
        Console.SetOut(_stdout);
    }
}
