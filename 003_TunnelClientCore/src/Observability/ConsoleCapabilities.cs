using System.Text;

namespace Tunnel.ClientCore.Observability;

/// <summary>
/// What the attached console can show.
/// </summary>
public static class ConsoleCapabilities
{
    /// <summary>
    /// ASCII icons instead of Unicode symbols: when the output encoding is not UTF-8, on a dumb
    /// terminal, or when XTUNNEL_ASCII is set.
    /// </summary>
    public static bool UseAsciiIcons { get; } =
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XTUNNEL_ASCII"))
        || Environment.GetEnvironmentVariable("TERM") == "dumb"
        || Console.OutputEncoding.CodePage != Encoding.UTF8.CodePage;
}
