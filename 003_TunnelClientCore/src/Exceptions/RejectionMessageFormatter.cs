namespace Tunnel.ClientCore.Exceptions;

/// <summary>
/// The one-line text a refused connection is reported with.
/// </summary>
public static class RejectionMessageFormatter
{
    public static string FormatGoAwayRejection(string? debugData, string codeName) =>
        string.IsNullOrWhiteSpace(debugData)
            ? $"Server rejected the connection ({codeName})."
            : $"Server rejected the connection ({codeName}): {debugData.Trim()}";
}
