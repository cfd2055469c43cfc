using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Validation;

namespace Tunnel2.Protocol.Mux;

/// <summary>
/// Converts between a parsed tunnel frame and the MessagePack mux envelope. The frame layout
/// is untouched; only the transport encoding differs. The protocol version is dropped by design
/// and reconstructed on the receiving side.
/// </summary>
public static class MuxFrameBridge
{
    public static MuxEnvelope ToEnvelope(TunnelFrame frame)
        => new()
        {
            Type = (byte)frame.Type,
            SessionId = frame.SessionId,
            StreamId = frame.StreamId,
            Body = MuxPayloadCodec.EncodeBody(frame.Type, frame.Payload),
            Meta = frame.Metadata
        };

    public static TunnelFrame ToFrame(MuxEnvelope envelope)
    {
        var type = (TunnelFrameType)envelope.Type;
        var body = MuxPayloadCodec.DecodeBody(type, envelope.Body);

        return new TunnelFrame
        {
            ProtocolVersion = FrameValidator.SupportedProtocolVersion,
            Type = type,
            SessionId = envelope.SessionId,
            StreamId = envelope.StreamId,
            Payload = body,
            PayloadLength = body.Length,
            Metadata = envelope.Meta
        };
    }
}
