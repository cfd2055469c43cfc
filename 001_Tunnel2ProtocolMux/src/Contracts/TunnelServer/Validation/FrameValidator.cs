using Tunnel2.TunnelServer.Infrastructure.Contracts.Exceptions;

namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Validation;

/// <summary>
/// Checks a received frame before it is handled: a known type, the protocol version this
/// client speaks, and a stream id on every stream frame.
/// </summary>
public static class FrameValidator
{
    public const int SupportedProtocolVersion = 2;

    /// <exception cref="ProtocolException">Thrown when the frame breaks one of the rules.</exception>
    public static void ValidateFrame(TunnelFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        if (!Enum.IsDefined(frame.Type))
        {
            throw new ProtocolException("UnknownFrameType", $"Unknown frame type {(byte)frame.Type}");
        }

        if (frame.ProtocolVersion != SupportedProtocolVersion)
        {
            throw new ProtocolException("UnsupportedProtocolVersion",
                $"Frame protocol version {frame.ProtocolVersion} is not {SupportedProtocolVersion}");
        }

        if (frame.StreamId == Guid.Empty && frame.Type is TunnelFrameType.OpenRequestStream
                or TunnelFrameType.DataRequestStream or TunnelFrameType.DataRequestEnd or TunnelFrameType.CancelStream)
        {
            throw new ProtocolException("MissingStreamId", $"{frame.Type} frame carries no stream id");
        }
    }
}
