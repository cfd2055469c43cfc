using MessagePack;

namespace Tunnel2.Protocol.Mux;

/// <summary>
/// A MessagePack envelope mirroring the tunnel frame. Numeric keys stay stable if fields are renamed.
///
/// Bodies travel as MessagePack binary runs (format <c>bin</c>).
/// </summary>
[MessagePackObject]
public sealed class MuxEnvelope
{
    [Key(0)]
    public required byte Type { get; init; }

    [Key(1)]
    public Guid SessionId { get; init; }

    [Key(2)]
    public Guid StreamId { get; init; }

    /// <summary>Frame payload. Optional; null when empty.</summary>
    [Key(3)]
    public byte[]? Body { get; init; }

    /// <summary>Frame metadata. Optional.</summary>
    [Key(4)]
    public Dictionary<string, string>? Meta { get; init; }
}
