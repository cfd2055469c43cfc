using System.Text.Json;
using Microsoft.Extensions.Logging;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel2.ProxyEntry.Client;

/// <summary>
/// Reads relay (ProxyEntry) stream payloads.
/// </summary>
public sealed class ProxyEntryPayloadReader
{
    private readonly ILogger<ProxyEntryPayloadReader>? _logger;

    public ProxyEntryPayloadReader(ILogger<ProxyEntryPayloadReader>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Deserializes the metadata of a stream-open payload.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if the payload is empty or not stream metadata.</exception>
    public TunnelStreamMetadataDto ReadStreamMetadata(byte[] payload)
    {
        if (payload == null || payload.Length == 0)
        {
            throw new InvalidOperationException("Stream metadata payload is empty");
        }

        try
        {
            var metadata = JsonSerializer.Deserialize<TunnelStreamMetadataDto>(payload, JsonOptions.Default)
                ?? throw new InvalidOperationException("Stream metadata deserialization returned null");
            _logger?.LogDebug("Deserialized stream metadata: Kind={Kind}, Protocol={Protocol}", metadata.Kind, metadata.Protocol);
            return metadata;
        }
        catch (JsonException jex)
        {
            throw new InvalidOperationException("Failed to deserialize stream metadata", jex);
        }
    }
}
