namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// One protocol frame: type, session, stream, payload and optional metadata.
/// </summary>
public sealed class TunnelFrame
{
    public int ProtocolVersion { get; init; } = Validation.FrameValidator.SupportedProtocolVersion;

    public TunnelFrameType Type { get; init; }

    public Guid SessionId { get; init; }

    public Guid StreamId { get; init; }

    /// <summary>Frame payload; empty when the frame carries none.</summary>
    public byte[] Payload { get; init; } = [];

    public int PayloadLength { get; init; }

    /// <summary>Correlation metadata. Optional.</summary>
    public Dictionary<string, string>? Metadata { get; init; }
}
