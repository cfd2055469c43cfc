/*
 * Turns a handshake payload into UTF-8 JSON bytes and wraps those bytes in a Hello tunnel frame.
 * CreateHandshakeFrame calls WriteHandshakePayload, which serializes with the shared
 * JsonOptions.Default and logs a summary of the payload. HashPrefix keeps the hardware thumbprint
 * itself out of that log line. The logger is optional, and no state changes after construction.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

namespace Tunnel2.TunnelServer.Client;

/// <summary>
/// Serializes TunnelServer HandshakePayload for transport to the TunnelServer service.
///
/// Responsibility: Serialize TunnelServer handshake payloads to JSON format.
/// Does NOT handle: HTTP requests, JSON-RPC methods, or any control-plane payloads.
/// </summary>
public sealed class TunnelServerPayloadWriter
{
    private readonly ILogger<TunnelServerPayloadWriter>? _logger;

    public TunnelServerPayloadWriter(ILogger<TunnelServerPayloadWriter>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns the first 8 characters of the SHA-256 hex digest of the UTF-8 text, lowercased. Null
    /// or empty input returns "none". The slice is safe because the hex digest is always 64
    /// characters.
    /// </summary>
    internal static string HashPrefix(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "none";
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)))[..8].ToLowerInvariant();
    }

    /// <summary>
    /// Serializes a HandshakePayload to JSON bytes.
    /// </summary>
    public byte[] WriteHandshakePayload(HandshakePayload payload)
    {
        if (payload == null)
        {
            throw new ArgumentNullException(nameof(payload));
        }

        try
        {
            // Serialization runs before logging, so a payload that cannot be serialized is never
            // logged.
            var jsonBytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions.Default);

            // The log records only whether a selected license secret is present, never its value,
            // and only a short hash of the thumbprint.
            _logger?.LogDebug(
                "Serialized HandshakePayload: HardwareThumbprintHash={HardwareThumbprintHash}, Protocol={Protocol}, TunnelId={TunnelId}, " +
                "HasSelectedLicense={HasSelectedLicense}, ForceReplace={ForceReplace}, ClientVersion={ClientVersion}, ContractVersion={ContractVersion}",
                HashPrefix(payload.HardwareThumbprint),
                payload.Protocol,
                payload.TunnelId,
                !string.IsNullOrEmpty(payload.SelectedLicenseSecret),
                payload.ForceReplace,
                payload.ClientVersion,
                payload.ContractVersion);

            return jsonBytes;
        }
        catch (JsonException jex)
        {
            // Only JsonException is rewrapped as InvalidOperationException; any other exception
            // propagates unchanged.
            _logger?.LogError(jex, "Failed to serialize HandshakePayload");
            throw new InvalidOperationException("Failed to serialize HandshakePayload. This indicates a contract mismatch.", jex);
        }
    }

    /// <summary>
    /// Creates a handshake TunnelFrame with the given SessionId and StreamId.
    /// </summary>
    public TunnelFrame CreateHandshakeFrame(HandshakePayload payload, Guid sessionId, Guid streamId)
    {
        if (payload == null)
        {
            throw new ArgumentNullException(nameof(payload));
        }

        // Serializing first means any null or serialization failure throws before a frame is
        // built.
        var payloadBytes = WriteHandshakePayload(payload);

        // The caller supplies both ids; nothing here generates or checks them.
        return new TunnelFrame
        {
            Type = TunnelFrameType.Hello,
            SessionId = sessionId,
            StreamId = streamId,
            Payload = payloadBytes
        };
    }
}
