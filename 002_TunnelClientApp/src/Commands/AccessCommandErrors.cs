/*
 * Runs an access command body with a token that Ctrl+C cancels and maps the outcome to an exit
 * code: 0 on success, 130 on cancellation, and 1 after printing a described error for the listed
 * failure types.
 */
using Spectre.Console;
using Tunnel.ClientApp.Access;
using Tunnel.ClientApp.Safety;

namespace Tunnel.ClientApp.Commands;

internal static class AccessCommandErrors
{
    internal static async Task<int> RunAsync(Func<CancellationToken, Task> action)
    {
        using var exit = new CancellationTokenSource();
        // Setting e.Cancel keeps the process running, so cancellation reaches the action through
        // the token rather than ending the process.
        ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; exit.Cancel(); };
        Console.CancelKeyPress += cancel;
        try { await action(exit.Token); return 0; }
        catch (OperationCanceledException) { return 130; }
        catch (Exception ex) when (ex is IOException or HttpRequestException or InvalidOperationException or ArgumentException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            var message = AccessErrorMessages.Describe(ex);
            SafetyConsole.Emit(ConsoleColor.Red, "ACCESS", message);
            return 1;
        }
        finally { Console.CancelKeyPress -= cancel; }
    }
}
