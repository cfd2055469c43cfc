using MessagePack;
using Nerdbank.Streams;

namespace Tunnel2.Protocol.Mux;

/// <summary>
/// Session-wide defaults shared by every Mux incarnation.
/// </summary>
public static class MuxDefaults
{
    /// <summary>Name of the channel that carries signaling commands.</summary>
    public const string ControlChannelName = "ctl";

    /// <summary>Name of the channel that carries diagnostic stream commands.</summary>
    public const string StreamChannelName = "s";

    /// <summary>Largest single data chunk.</summary>
    public const int DataChunkSize = 64 * 1024;

    /// <summary>
    /// Builds fresh multiplexing options for a stream set: protocol major version 3 and a
    /// 256 KiB channel receive window.
    /// </summary>
    public static MultiplexingStream.Options CreateMultiplexingOptions()
        => new()
        {
            ProtocolMajorVersion = 3,
            DefaultChannelReceivingWindowSize = 256 * 1024
        };

    /// <summary>
    /// Standard MessagePack options, hardened for untrusted input.
    /// </summary>
    public static readonly MessagePackSerializerOptions SerializerOptions =
        MessagePackSerializerOptions.Standard.WithSecurity(MessagePackSecurity.UntrustedData);
}
