namespace Tunnel.ClientCore.Logging;

/// <summary>
/// Log output format.
/// </summary>
public enum LogFormat
{
    /// <summary>Human-readable text format (default)</summary>
    Text,

    /// <summary>JSON Lines (NDJSON) format for machine consumption</summary>
    Json
}
