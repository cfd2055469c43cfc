using System.Text.Json;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;

namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;

/// <summary>
/// Builds and reads the frames whose payloads are contract JSON.
/// </summary>
public static class TunnelFrameFactory
{
    /// <summary>An Error frame for a stream, carrying a <see cref="StreamErrorPayload"/>.</summary>
    public static TunnelFrame CreateErrorFrame(Guid sessionId, Guid streamId, StreamErrorCode errorCode, string errorMessage,
        Dictionary<string, string>? metadata = null)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(
            new StreamErrorPayload { ErrorCode = errorCode, ErrorMessage = errorMessage }, JsonOptions.Default);
        return new TunnelFrame
        {
            Type = TunnelFrameType.Error,
            SessionId = sessionId,
            StreamId = streamId,
            Payload = payload,
            PayloadLength = payload.Length,
            Metadata = metadata
        };
    }

    /// <summary>A ControlPlane frame carrying a <see cref="ControlEnvelope"/>.</summary>
    public static TunnelFrame CreateTunnelControlFrame(Guid sessionId, ControlEnvelope envelope)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions.Default);
        return new TunnelFrame
        {
            Type = TunnelFrameType.ControlPlane,
            SessionId = sessionId,
            StreamId = Guid.Empty,
            Payload = payload,
            PayloadLength = payload.Length
        };
    }

    /// <summary>Reads the <see cref="ControlEnvelope"/> of a control frame; false when it holds none.</summary>
    public static bool TryReadControlEnvelope(this TunnelFrame frame, out ControlEnvelope? envelope)
    {
        envelope = null;
        if (frame?.Payload is not { Length: > 0 } payload)
        {
            return false;
        }

        try
        {
            envelope = JsonSerializer.Deserialize<ControlEnvelope>(payload, JsonOptions.Default);
            return envelope is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
