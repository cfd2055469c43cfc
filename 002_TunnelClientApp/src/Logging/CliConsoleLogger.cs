/*
 * Writes log messages to standard error, adding the exception text on its own line when there is
 * one, and enables every level except LogLevel.None. Scopes are accepted but ignored. One static
 * lock keeps concurrent writes and colour changes from interleaving.
 */
using Microsoft.Extensions.Logging;

namespace Tunnel.ClientApp.Logging;

/// <summary>
/// Minimal console ILogger for the CLI (writes to stderr, warnings and errors in color).
/// </summary>
public sealed class CliConsoleLogger : ILogger
{
    private static readonly object Gate = new();

    private sealed class NullScope : IDisposable
    {
        public static readonly NullScope Instance = new();

        public void Dispose()
        {
        }
    }

    public IDisposable BeginScope<TState>(TState state) where TState : notnull => NullScope.Instance;

    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(
        LogLevel logLevel,
        EventId eventId,
        TState state,
        Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        var message = formatter(state, exception);
        // An empty message is still logged when an exception comes with it, so the exception is
        // not lost.
        if (string.IsNullOrEmpty(message) && exception is null)
        {
            return;
        }

        ConsoleColor? levelColor = logLevel switch
        {
            LogLevel.Warning => ConsoleColor.Yellow,
            LogLevel.Error or LogLevel.Critical => ConsoleColor.Red,
            _ => null
        };

        // All logger instances share this lock, so the colour change, write and restore run as one
        // step and no other thread can print in the wrong colour.
        lock (Gate)
        {
            if (levelColor.HasValue)
            {
                var previousColor = Console.ForegroundColor;
                Console.ForegroundColor = levelColor.Value;
                Console.Error.WriteLine(message);
                Console.ForegroundColor = previousColor;
            }
            else
            {
                Console.Error.WriteLine(message);
            }

            if (exception is not null)
            {
                // The colour has already been restored, so exception text prints in the previous
                // console colour.
                Console.Error.WriteLine(exception);
            }
        }
    }
}
