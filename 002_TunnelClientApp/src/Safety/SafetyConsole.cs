namespace Tunnel.ClientApp.Safety;
using Microsoft.Extensions.Logging;
using Tunnel.ClientApp.Logging;

/// <summary>
/// Writes console notices that carry through <c>--quiet</c> and <c>--json</c>.
///
/// Routes through <see cref="CliConsoleLogger"/>, the logging surface shared by the commands. The severity is
/// chosen from the <c>ConsoleColor</c> each call site already specifies, so the notices keep their emphasis
/// without a parallel console-writing path.
/// </summary>
internal static class SafetyConsole
{
    private static readonly ILogger Sink = new CliConsoleLogger();

    public static void Refuse(string message)
        => Emit(ConsoleColor.Red, "REFUSED", message);

    public static void Warn(string tag, string message)
        => Emit(ConsoleColor.Yellow, tag, message);

    /// <summary>
    /// Emits <paramref name="message"/> tagged with <paramref name="tag"/>. Red notices are written as Error,
    /// yellow as Warning and everything else as Information, via <see cref="CliConsoleLogger"/>.
    /// </summary>
    public static void Emit(ConsoleColor colour, string tag, string message)
    {
        var level = colour switch
        {
            ConsoleColor.Red or ConsoleColor.DarkRed => LogLevel.Error,
            ConsoleColor.Yellow or ConsoleColor.DarkYellow => LogLevel.Warning,
            _ => LogLevel.Information,
        };

        Sink.Log(level, "{Message}", "[" + tag + "] " + message);
    }
}
