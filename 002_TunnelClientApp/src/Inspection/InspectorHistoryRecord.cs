using System.Text.Json.Serialization;

namespace Tunnel.ClientApp.Inspection;

/// <summary>
/// One persisted record of the inspector feed: a sanitized request/response
/// summary (method, path, status, duration, bytes). Serialized as JSON Lines.
/// Bodies are never part of this model.
/// </summary>
public sealed class InspectorHistoryRecord
{
    [JsonPropertyName("ts")]
    public DateTime TimestampUtc { get; set; }

    [JsonPropertyName("tunnel")]
    public string TunnelIdentifier { get; set; } = string.Empty;

    [JsonPropertyName("method")]
    public string Method { get; set; } = string.Empty;

    [JsonPropertyName("path")]
    public string PathAndQuery { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public int StatusCode { get; set; }

    [JsonPropertyName("durationMs")]
    public long DurationMs { get; set; }

    [JsonPropertyName("bytesIn")]
    public long BytesIn { get; set; }

    [JsonPropertyName("bytesOut")]
    public long BytesOut { get; set; }
}
