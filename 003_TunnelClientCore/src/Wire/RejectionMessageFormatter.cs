namespace Tunnel.ClientCore.Wire;

/// <summary>
/// The operator-facing text of a refused handshake.
/// </summary>
public static class RejectionMessageFormatter
{
    public static string FormatGoAwayRejection(string? debugData, string errorCode)
        => string.IsNullOrWhiteSpace(debugData)
            ? $"Server rejected the connection ({errorCode})."
            : $"Server rejected the connection ({errorCode}): {debugData.Trim()}";
}
