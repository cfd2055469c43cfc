using System.Text;

namespace Tunnel.ClientCore;

/// <summary>
/// The client's log console. Lines carry the name of the tunnel they belong to (see
/// <see cref="BeginTunnelScope"/>); the host chooses where they go: dropped while a monitor
/// owns the screen (<see cref="Quiet"/>), on stderr in plain output mode, or as JSON lines.
/// Machine-readable results go through <see cref="WriteStdout"/>, which none of these affect.
/// </summary>
public static class ConsoleHelper
{
    private static readonly AsyncLocal<string?> Tunnel = new();
    private static readonly object Gate = new();

    /// <summary>Drops log lines (a full-screen monitor owns the console).</summary>
    public static bool Quiet { get; set; }

    /// <summary>Writes log lines to stderr, keeping stdout for <see cref="WriteStdout"/>.</summary>
    public static bool UseStandardError { get; set; }

    /// <summary>Writes each log line as a JSON object (<c>--log-format json</c>).</summary>
    public static bool Json { get; set; }

    /// <summary>The tunnel whose work runs on this flow, or null outside a tunnel scope.</summary>
    public static string? CurrentTunnel => Tunnel.Value;

    /// <summary>Names the tunnel for every line written on this flow until disposed.</summary>
    public static IDisposable BeginTunnelScope(string name)
    {
        var previous = Tunnel.Value;
        Tunnel.Value = name;
        return new Scope(previous);
    }

    public static void WriteLine(string message) => Write(message, null);

    public static void WriteLine(string message, ConsoleColor color) => Write(message, color);

    public static void WriteLine(string message, bool suppress)
    {
        if (!suppress)
        {
            Write(message, null);
        }
    }

    /// <summary>Writes one result line to stdout, whatever the log settings.</summary>
    public static void WriteStdout(string line)
    {
        lock (Gate)
        {
            Console.Out.WriteLine(line);
        }
    }

    /// <summary>Bytes as text for a log line; control characters and invalid UTF-8 show as '.'.</summary>
    public static string SafeConvertBytesToString(byte[]? bytes)
    {
        if (bytes is null || bytes.Length == 0)
        {
            return string.Empty;
        }

        var text = new UTF8Encoding(false, false).GetString(bytes);
        return string.Concat(text.Select(c => char.IsControl(c) && c != '\r' && c != '\n' || c == '\uFFFD' ? '.' : c));
    }

    private static void Write(string message, ConsoleColor? color)
    {
        if (Quiet)
        {
            return;
        }

        var tunnel = Tunnel.Value;
        var writer = UseStandardError ? Console.Error : Console.Out;
        lock (Gate)
        {
            if (Json)
            {
                writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(new
                {
                    timestamp = DateTimeOffset.UtcNow,
                    tunnel,
                    message,
                }));
                return;
            }

            var line = tunnel is null ? message : $"[{tunnel}] {message}";
            if (color is { } c && !Console.IsOutputRedirected)
            {
                Console.ForegroundColor = c;
                writer.WriteLine(line);
                Console.ResetColor();
            }
            else
            {
                writer.WriteLine(line);
            }
        }
    }

    private sealed class Scope(string? previous) : IDisposable
    {
        public void Dispose() => Tunnel.Value = previous;
    }
}
