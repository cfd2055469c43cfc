namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// Frame type octet. Names on one line are one frame type under the names the
/// different protocol generations give it; they share the numeric value.
/// </summary>
public enum TunnelFrameType : byte
{
    // Session handshake (client → server); JSON-bodied.
    Handshake = 1, Hello = Handshake,

    // Server opens a proxied stream; JSON-bodied.
    OpenRequestStream = 2, HttpRequestStart = OpenRequestStream, OpenRequest = OpenRequestStream,
    DataRequestStream = 3, HttpRequestBody = DataRequestStream,
    DataRequestEnd = 4, CloseRequestStream = DataRequestEnd, HttpRequestEnd = DataRequestEnd,
    CancelStream = 5, Cancel = CancelStream, StreamFailed = CancelStream,
    AckStream = 6,

    // Client answers on a stream.
    ResponseOpenStream = 7,
    DataResponseStream = 8,
    DataResponseEnd = 9,
    TunnelError = 10,

    // Errors: Error carries a JSON StreamErrorPayload; ErrorStream carries plain text.
    Error = 11,
    ErrorStream = 12, StreamError = ErrorStream,

    WindowUpdate = 13, TransferPermit = WindowUpdate,
    GoAway = 14, HttpGoAway = GoAway,
    ReconnectRequest = 15,

    // Data-plane uplink.
    UplinkAuth = 16,
    UplinkAuthSuccess = 17,
    UplinkAuthError = 18,
    UplinkHeartbeat = 19,
    Pong = 20,

    // Control plane.
    ControlPlane = 21, ControlCommand = ControlPlane,
    ControlAck = 22,

    // Close handshakes.
    CloseRequestAck = 23,
    CloseResponse = 24,
    CloseRequest = 25,
    CloseResponseStream = 26,
    WebSocketCloseRequest = 27,
    WebSocketDataResponse = 28,

    // Relay signalling; JSON-bodied.
    Pair = 29,
    Advertise = 30,
    Connect = 31,
    RouteProbe = 32,
    RouteProbeResult = 33
}
