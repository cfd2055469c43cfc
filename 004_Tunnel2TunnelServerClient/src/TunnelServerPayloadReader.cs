using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Tunnel2.TunnelServer.Client.Common;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel2.TunnelServer.Client;

/// <summary>
/// Reads and deserializes TunnelServer HandshakeResponse and Error payloads.
///
/// V2 ENHANCEMENTS:
/// - Reads V2 negotiation responses
/// - Handles discovery error fields from server
/// - Maintains backward compatibility with V1 responses
///
/// Responsibility: Deserialize TunnelServer handshake responses and error payloads.
/// Does NOT handle: HTTP responses, JSON-RPC responses, or any control-plane responses.
/// </summary>
public sealed class TunnelServerPayloadReader
{
    private readonly ILogger<TunnelServerPayloadReader>? _logger;

    public TunnelServerPayloadReader(ILogger<TunnelServerPayloadReader>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Deserializes a TunnelServer handshake response Payload.
    /// Supports both V1 and V2 contract formats.
    ///
    /// The payload should contain a JSON-serialized SessionNegotiationResponse.
    /// </summary>
    /// <param name="payload">Raw payload bytes (must not be empty).</param>
    /// <returns>Deserialized SessionNegotiationResponseV2.</returns>
    /// <exception cref="InvalidOperationException">Thrown if deserialization fails or payload is invalid.</exception>
    public SessionNegotiationResponseV2 ReadHandshakeResponse(byte[] payload)
    {
        if (payload == null || payload.Length == 0)
        {
            throw new InvalidOperationException("Handshake response payload is empty");
        }

        try
        {
            // Try V2 format first
            var v2Response = JsonSerializer.Deserialize<SessionNegotiationResponseV2>(payload, JsonOptions.Default);
            if (v2Response != null)
            {
                _logger?.LogDebug("Successfully deserialized V2 handshake response");
                return v2Response;
            }

            // Fallback to V1 format for backward compatibility
            var v1Response = JsonSerializer.Deserialize<SessionNegotiationResponse>(payload, JsonOptions.Default);
            if (v1Response != null)
            {
                _logger?.LogDebug("Deserialized V1 handshake response, mapping to V2");
                return MapV1ToV2(v1Response);
            }

            throw new InvalidOperationException("Handshake response deserialization returned null");
        }
        catch (JsonException jex)
        {
            var payloadString = System.Text.Encoding.UTF8.GetString(payload);
            _logger?.LogError(jex, "Failed to deserialize handshake response. Server error: {Error}", payloadString);
            throw new InvalidOperationException($"Server rejected handshake with error: {payloadString}", jex);
        }
    }

    /// <summary>
    /// Maps V1 response to V2 response with default discovery status.
    /// </summary>
    private SessionNegotiationResponseV2 MapV1ToV2(SessionNegotiationResponse v1)
    {
        return new SessionNegotiationResponseV2
        {
            TunnelMetadata = v1.TunnelMetadata,
            ProxyEntryId = v1.ProxyEntryId,
            PublicUrl = v1.PublicUrl,
            BootstrapEndpoint = v1.BootstrapEndpoint,
            TunnelHost = v1.TunnelHost,
            TunnelPort = v1.TunnelPort,
            Transport = v1.Transport,
            Jwt = v1.Jwt,
            ExpiresAtUtc = v1.ExpiresAtUtc,
            TtlSeconds = v1.TtlSeconds,
            PublicTcpEndpoint = v1.PublicTcpEndpoint,
            AvailableLicenses = v1.AvailableLicenses,
            DiscoveryErrorCode = DiscoveryErrorCode.None,
            DiscoveryErrorMessage = null,
            RejectedLicenses = new List<RejectedLicense>()
        };
    }

    /// <summary>
    /// Deserializes a TunnelServer license discovery response.
    /// Returns an empty list if no licenses are available.
    /// </summary>
    /// <param name="payload">Raw payload bytes.</param>
    /// <returns>List of available licenses.</returns>
    /// <exception cref="InvalidOperationException">Thrown if deserialization fails.</exception>
    public List<LicenseEndpointInfo> ReadDiscoveryResponse(byte[] payload)
    {
        if (payload == null || payload.Length == 0)
        {
            throw new InvalidOperationException("Discovery response payload is empty");
        }

        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // Check for an AvailableLicenses property on the root object
            if (root.TryGetProperty("AvailableLicenses", out var availableLicensesProp) ||
                root.TryGetProperty("availableLicenses", out availableLicensesProp))
            {
                var licenses = JsonSerializer.Deserialize<List<LicenseEndpointInfo>>(
                    availableLicensesProp.GetRawText(),
                    JsonOptions.Default);
                _logger?.LogDebug("Deserialized discovery response: {Count} licenses found", licenses?.Count ?? 0);
                return licenses ?? new List<LicenseEndpointInfo>();
            }

            // Try deserializing as wrapped response
            var response = JsonSerializer.Deserialize<SessionNegotiationResponse>(payload, JsonOptions.Default);
            if (response?.AvailableLicenses != null)
            {
                _logger?.LogDebug("Deserialized full session response as discovery: {Count} licenses found", 
                    response.AvailableLicenses.Count);
                return response.AvailableLicenses;
            }

            _logger?.LogWarning("Discovery response contains no AvailableLicenses field");
            return new List<LicenseEndpointInfo>();
        }
        catch (JsonException jex)
        {
            var payloadString = System.Text.Encoding.UTF8.GetString(payload);
            _logger?.LogError(jex, "Failed to deserialize discovery response. Server error: {Error}", payloadString);
            throw new InvalidOperationException($"Server rejected discovery request with error: {payloadString}", jex);
        }
    }

    /// <summary>
    /// Deserializes a V2 discovery response with full error details.
    /// Parses discovery error fields from negotiation response for enhanced diagnostics.
    /// </summary>
    public DiscoveryResultV2 ReadDiscoveryResponseV2(byte[] payload)
    {
        if (payload == null || payload.Length == 0)
        {
            throw new InvalidOperationException("Discovery response payload is empty");
        }

        try
        {
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;

            // Extract available licenses
            var availableLicenses = ExtractList<LicenseEndpointInfo>(root, "AvailableLicenses", "availableLicenses") 
                ?? new List<LicenseEndpointInfo>();

            // Extract rejected licenses
            var rejectedLicenses = ExtractList<RejectedLicense>(root, "RejectedLicenses", "rejectedLicenses")
                ?? new List<RejectedLicense>();

            // Extract discovery error
            DiscoveryErrorCode? errorCode = null;
            if (root.TryGetProperty("DiscoveryErrorCode", out var errorCodeProp) ||
                root.TryGetProperty("discoveryErrorCode", out errorCodeProp))
            {
                if (errorCodeProp.ValueKind == JsonValueKind.String &&
                    Enum.TryParse<DiscoveryErrorCode>(errorCodeProp.GetString(), out var parsedCode))
                {
                    errorCode = parsedCode;
                }
                else if (errorCodeProp.ValueKind == JsonValueKind.Number &&
                         Enum.IsDefined(typeof(DiscoveryErrorCode), errorCodeProp.GetInt32()))
                {
                    errorCode = (DiscoveryErrorCode)errorCodeProp.GetInt32();
                }
            }

            string? errorMessage = null;
            if (root.TryGetProperty("DiscoveryErrorMessage", out var errorMsgProp) ||
                root.TryGetProperty("discoveryErrorMessage", out errorMsgProp))
            {
                if (errorMsgProp.ValueKind == JsonValueKind.String)
                    errorMessage = errorMsgProp.GetString();
            }

            _logger?.LogDebug(
                "Deserialized V2 discovery response: Available={AvailableCount}, Rejected={RejectedCount}, ErrorCode={ErrorCode}",
                availableLicenses.Count, rejectedLicenses.Count, errorCode);

            return new DiscoveryResultV2
            {
                AvailableLicenses = availableLicenses,
                RejectedLicenses = rejectedLicenses,
                DiscoveryErrorCode = errorCode,
                DiscoveryErrorMessage = errorMessage
            };
        }
        catch (JsonException jex)
        {
            var payloadString = System.Text.Encoding.UTF8.GetString(payload);
            _logger?.LogError(jex, "Failed to deserialize V2 discovery response. Server error: {Error}", payloadString);
            throw new InvalidOperationException($"Server rejected discovery request with error: {payloadString}", jex);
        }
    }

    /// <summary>
    /// Helper to extract a list property from JSON root with multiple possible property name variants.
    /// </summary>
    private static List<T>? ExtractList<T>(JsonElement root, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            if (root.TryGetProperty(name, out var prop))
            {
                if (prop.ValueKind == JsonValueKind.Null || prop.ValueKind == JsonValueKind.Undefined)
                    return null;
                
                return JsonSerializer.Deserialize<List<T>>(prop.GetRawText(), JsonOptions.Default);
            }
        }
        return null;
    }

    /// <summary>
    /// Reads a stream-open payload carrying an HTTP request.
    /// Returns false, without throwing, when the payload is empty or not such JSON.
    /// </summary>
    public bool TryReadPayload(byte[] payload, out RequestPayload? requestPayload)
    {
        requestPayload = null;
        if (payload == null || payload.Length == 0)
        {
            return false;
        }

        try
        {
            requestPayload = JsonSerializer.Deserialize<RequestPayload>(payload, JsonOptions.Default);
            return requestPayload != null;
        }
        catch (JsonException jex)
        {
            _logger?.LogDebug(jex, "Payload is not a RequestPayload");
            return false;
        }
    }

    /// <summary>
    /// Deserializes a TunnelServer StreamError Payload.
    /// Useful for reading error frames from the server.
    /// </summary>
    /// <param name="payload">Raw payload bytes.</param>
    /// <returns>Deserialized StreamErrorPayload.</returns>
    /// <exception cref="InvalidOperationException">Thrown if deserialization fails.</exception>
    public StreamErrorPayload ReadStreamError(byte[] payload)
    {
        if (payload == null || payload.Length == 0)
        {
            throw new InvalidOperationException("StreamErrorPayload is empty");
        }

        try
        {
            var errorResponse = JsonSerializer.Deserialize<StreamErrorPayload>(payload, JsonOptions.Default);
            if (errorResponse == null)
            {
                throw new InvalidOperationException("StreamErrorPayload deserialization returned null");
            }

            _logger?.LogDebug("Deserialized StreamErrorPayload: Code={Code}, Message={Message}",
                errorResponse.ErrorCode, errorResponse.ErrorMessage);

            return errorResponse;
        }
        catch (JsonException jex)
        {
            var payloadString = System.Text.Encoding.UTF8.GetString(payload);
            _logger?.LogError(jex, "Failed to deserialize StreamErrorPayload. Payload: {Payload}", payloadString);
            throw new InvalidOperationException("Failed to deserialize StreamErrorPayload. Payload: " + payloadString, jex);
        }
    }

    /// <summary>
    /// Deserializes a TunnelServer GoAway Payload.
    /// Useful for reading GoAway frames from the server (session shutdown notifications).
    /// </summary>
    /// <param name="payload">Raw payload bytes.</param>
    /// <returns>Deserialized GoAwayPayload.</returns>
    /// <exception cref="InvalidOperationException">Thrown if deserialization fails.</exception>
    public GoAwayPayload ReadGoAway(byte[] payload)
    {
        if (payload == null || payload.Length == 0)
        {
            throw new InvalidOperationException("GoAwayPayload is empty");
        }

        try
        {
            var goAwayResponse = JsonSerializer.Deserialize<GoAwayPayload>(payload, JsonOptions.Default);
            if (goAwayResponse == null)
            {
                throw new InvalidOperationException("GoAwayPayload deserialization returned null");
            }

            _logger?.LogDebug("Deserialized GoAwayPayload: Code={Code}, LastStreamId={LastStreamId}",
                goAwayResponse.ErrorCode, goAwayResponse.LastStreamId);

            return goAwayResponse;
        }
        catch (JsonException jex)
        {
            var payloadString = System.Text.Encoding.UTF8.GetString(payload);
            _logger?.LogError(jex, "Failed to deserialize GoAwayPayload. Payload: {Payload}", payloadString);
            throw new InvalidOperationException("Failed to deserialize GoAwayPayload. Payload: " + payloadString, jex);
        }
    }
}
