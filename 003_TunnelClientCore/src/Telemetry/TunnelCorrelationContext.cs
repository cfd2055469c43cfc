namespace Tunnel.ClientCore.Telemetry;

/// <summary>
/// Correlation ids learned at the handshake, stamped on outbound stream frames so both ends can
/// match a frame to its tunnel, session and stream.
/// </summary>
public sealed class TunnelCorrelationContext
{
    private volatile Snapshot? _current;

    public void UpdateFromHandshake(Guid tunnelId, string? hardwareThumbprint, Guid sessionId)
    {
        // Only a short prefix of the device thumbprint travels, enough to tell clients apart.
        var client = string.IsNullOrEmpty(hardwareThumbprint)
            ? null
            : hardwareThumbprint[..Math.Min(12, hardwareThumbprint.Length)];
        _current = new Snapshot(tunnelId, sessionId, client);
    }

    /// <summary>Frame metadata for a stream; null before the handshake.</summary>
    public Dictionary<string, string>? GetFrameMetadata(Guid streamId)
    {
        var current = _current;
        if (current is null)
        {
            return null;
        }

        var metadata = new Dictionary<string, string>
        {
            ["tunnel-id"] = current.TunnelId.ToString(),
            ["session-id"] = current.SessionId.ToString(),
            ["stream-id"] = streamId.ToString()
        };
        if (current.Client is not null)
        {
            metadata["client"] = current.Client;
        }

        return metadata;
    }

    private sealed record Snapshot(Guid TunnelId, Guid SessionId, string? Client);
}
