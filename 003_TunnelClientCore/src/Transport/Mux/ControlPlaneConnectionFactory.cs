using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using Nerdbank.Streams;
using Tunnel.ClientCore.Transport.Tls;
using Tunnel.ClientCore.Transport.Wss;
using Tunnel2.Protocol.Mux;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Transport.Mux;

/// <summary>
/// Opens the control-plane connection to the tunnel server.
///
/// Transport layout (same framing as the data-plane uplink):
///   TCP -> SslStream (or WSS:443 rescue) -> Nerdbank MultiplexingStream
///     channel "ctl"        handshake frames as mux envelopes
///
/// The direct TLS attempt is bounded by <see cref="ConnectTimeout"/>; when it fails at the
/// network layer and a rescue URL is known, the same framing is carried over WSS:443.
/// </summary>
public static class ControlPlaneConnectionFactory
{
    /// <summary>Upper bound for the direct TCP connect and TLS handshake.</summary>
    public static TimeSpan ConnectTimeout { get; } = TimeSpan.FromSeconds(20);

    /// <summary>Upper bound for the server's answer to a handshake.</summary>
    public static TimeSpan HandshakeResponseTimeout { get; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Connects over TLS to <paramref name="host"/>:<paramref name="port"/>, falling back to
    /// <paramref name="wssUrl"/> on a network-level failure.
    /// </summary>
    public static async Task<IControlPlaneConnection> ConnectWithRescueAsync(
        string host,
        int port,
        Uri? wssUrl,
        bool insecureSkipTlsVerify,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        var tcpClient = new TcpClient();
        try
        {
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectTimeout.CancelAfter(ConnectTimeout);
            try
            {
                await tcpClient.ConnectAsync(host, port, connectTimeout.Token);
                tcpClient.NoDelay = true;
                var sslStream = new SslStream(
                    tcpClient.GetStream(),
                    leaveInnerStreamOpen: false,
                    userCertificateValidationCallback: ServerCertificateValidation.ForTlsListener(insecureSkipTlsVerify));
                await sslStream.AuthenticateAsClientAsync(
                    new SslClientAuthenticationOptions
                    {
                        TargetHost = host,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13
                    },
                    connectTimeout.Token);
                return await OpenAsync(sslStream, tcpClient, null, cancellationToken);
            }
            catch (OperationCanceledException) when (connectTimeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
            {
                throw new TimeoutException(
                    $"Control-plane connect to {host}:{port} timed out after {ConnectTimeout.TotalSeconds:F0}s (TCP connect or TLS handshake stalled).");
            }
        }
        catch (Exception ex) when (wssUrl is not null
                                   && WssRescueClassifier.IsNetworkLevel(ex)
                                   && !cancellationToken.IsCancellationRequested)
        {
            tcpClient.Dispose();
            log($"[CLIENT] Control-plane {host}:{port} failed ({ex.Message}) — trying WSS:443 rescue → {wssUrl}");
            var (stream, webSocket) = await WebSocketTransportConnector.ConnectAsync(wssUrl, insecureSkipTlsVerify, cancellationToken);
            try
            {
                return await OpenAsync(stream, null, webSocket, cancellationToken);
            }
            catch
            {
                webSocket.Dispose();
                throw;
            }
        }
        catch
        {
            tcpClient.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sends one handshake on a control-plane connection of its own and returns the server's answer; the
    /// connection is closed again (licence discovery and intent polls).
    /// </summary>
    public static async Task<TunnelFrame> ExchangeHandshakeAsync(
        TunnelClientOptions options,
        HandshakePayload payload,
        CancellationToken cancellationToken)
    {
        await using var connection = await ConnectWithRescueAsync(options.TunnelServerHost, options.TunnelServerPort,
            options.WssControlRescueUrl, options.InsecureSkipTlsVerification, _ => { }, cancellationToken);
        await connection.WriteFrameAsync(new TunnelFrame
        {
            Type = TunnelFrameType.Handshake,
            SessionId = Guid.Empty,
            StreamId = Guid.NewGuid(),
            Payload = new TunnelServerPayloadWriter(null).WriteHandshakePayload(payload)
        }, cancellationToken);
        return await ReadHandshakeResponseAsync(connection, cancellationToken);
    }

    /// <summary>Reads the server's single answer to a handshake, bounded by <see cref="HandshakeResponseTimeout"/>.</summary>
    public static async Task<TunnelFrame> ReadHandshakeResponseAsync(
        IControlPlaneConnection connection,
        CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeout.CancelAfter(HandshakeResponseTimeout);
        try
        {
            return await connection.ReadFrameAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException(
                $"No handshake response from the tunnel server within {HandshakeResponseTimeout.TotalSeconds:F0}s");
        }
    }

    private static async Task<IControlPlaneConnection> OpenAsync(
        Stream transport,
        TcpClient? tcpClient,
        ClientWebSocket? webSocket,
        CancellationToken cancellationToken)
    {
        var multiplexingStream = MultiplexingStream.Create(transport, MuxDefaults.CreateMultiplexingOptions());
        var channel = await multiplexingStream.OfferChannelAsync(MuxDefaults.ControlChannelName, cancellationToken);
        return new Connection(transport, tcpClient, webSocket, multiplexingStream, channel.AsStream());
    }

    /// <summary>Control-plane connection: mux envelopes on the "ctl" channel.</summary>
    private sealed class Connection(
        Stream transport,
        TcpClient? tcpClient,
        ClientWebSocket? webSocket,
        MultiplexingStream multiplexingStream,
        Stream controlStream) : IControlPlaneConnection
    {
        private readonly SemaphoreSlim _writeLock = new(1, 1);

        public async Task WriteFrameAsync(TunnelFrame frame, CancellationToken cancellationToken)
        {
            await _writeLock.WaitAsync(cancellationToken);
            try
            {
                await MuxEnvelopeIo.WriteAsync(controlStream, MuxFrameBridge.ToEnvelope(frame), cancellationToken);
            }
            finally
            {
                _writeLock.Release();
            }
        }

        public async Task<TunnelFrame> ReadFrameAsync(CancellationToken cancellationToken)
        {
            var envelope = await MuxEnvelopeIo.ReadAsync(controlStream, cancellationToken)
                ?? throw new IOException("Control-plane connection closed by the tunnel server");
            return MuxFrameBridge.ToFrame(envelope);
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                await multiplexingStream.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch { }

            transport.Dispose();
            tcpClient?.Dispose();
            webSocket?.Dispose();
            _writeLock.Dispose();
        }
    }
}
