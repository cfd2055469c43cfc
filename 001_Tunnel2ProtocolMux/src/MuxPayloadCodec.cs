using System.Text;
using MessagePack;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel2.Protocol.Mux;

/// <summary>
/// Binary bodies with a JSON-text conversion for JSON-bodied frames:
/// JSON-bodied control frames carry UTF-8 JSON text as payload bytes, so that text
/// converts to MessagePack and back; everything else travels as a binary run.
/// </summary>
public static class MuxPayloadCodec
{
    /// <summary>
    /// The JSON-bodied frame types: their payloads are UTF-8 JSON text; every other
    /// frame type travels as raw bytes.
    /// </summary>
    private static readonly HashSet<TunnelFrameType> JsonBodiedTypes =
    [
        TunnelFrameType.OpenRequest,
        TunnelFrameType.Hello,
        TunnelFrameType.Pair,
        TunnelFrameType.Advertise,
        TunnelFrameType.Connect,
        TunnelFrameType.RouteProbe,
        TunnelFrameType.RouteProbeResult,
        TunnelFrameType.Error
    ];

    /// <summary>
    /// Whether a frame type's payload is JSON text — exactly the <see cref="JsonBodiedTypes"/>.
    /// </summary>
    public static bool IsJsonBodied(TunnelFrameType type) => JsonBodiedTypes.Contains(type);

    /// <summary>
    /// Frame payload → envelope Body. An absent payload stays an absent body.
    /// </summary>
    public static byte[]? EncodeBody(TunnelFrameType type, byte[] payload)
    {
        if (payload is null or { Length: 0 })
        {
            return null;
        }

        if (!JsonBodiedTypes.Contains(type))
        {
            return payload;
        }

        return MessagePackSerializer.ConvertFromJson(
            Encoding.UTF8.GetString(payload),
            MuxDefaults.SerializerOptions);
    }

    /// <summary>
    /// Envelope Body → frame payload.
    /// </summary>
    public static byte[] DecodeBody(TunnelFrameType type, byte[]? body)
    {
        if (body is null or { Length: 0 })
        {
            return [];
        }

        if (!JsonBodiedTypes.Contains(type))
        {
            return body;
        }

        return Encoding.UTF8.GetBytes(
            MessagePackSerializer.ConvertToJson(body, MuxDefaults.SerializerOptions));
    }
}
