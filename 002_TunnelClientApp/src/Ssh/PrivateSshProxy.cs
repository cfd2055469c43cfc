using System.Net.Http;
using System.Net.WebSockets;
using Tunnel.ClientCore.Transport.Tls;
using Tunnel2.Protocol.Mux;

namespace Tunnel.ClientApp.Ssh;

/// <summary>
/// The ProxyCommand transport: opens the relay's SSH WebSocket with a bearer credential, checks the relay's capability
/// answer, then carries the SSH bytes between stdin/stdout and the relay until both sides have ended. Nothing but SSH
/// bytes may reach stdout.
/// </summary>
internal static class PrivateSshProxy
{
    private const int MaxAttempts = 3;
    private const int MaxReplyBytes = 4096;

    public static async Task RunAsync(Uri relay, string credential, bool insecureTls, Stream input, Stream output, CancellationToken ct)
    {
        using var socket = await ConnectAsync(relay, credential, insecureTls, ct);
        var stream = new SshWebSocketStream(socket);
        var upload = Task.Run(async () =>
        {
            await input.CopyToAsync(stream, ct);
            await stream.CompleteWritesAsync(ct);
        }, ct);
        await stream.CopyToAsync(output, ct);
        await output.FlushAsync(ct);
        if (upload.IsCompleted) await upload;
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    private static async Task<WebSocket> ConnectAsync(Uri relay, string credential, bool insecureTls, CancellationToken ct)
    {
        for (var attempt = 1; ; attempt++)
        {
            var socket = new ClientWebSocket();
            try
            {
                socket.Options.SetRequestHeader("Authorization", "Bearer " + credential);
                var invoker = new HttpMessageInvoker(ServerCertificateValidation.ForHttp(insecureTls)); // lives as long as the socket it opens
                await socket.ConnectAsync(relay, invoker, ct);
                var reply = await ReceiveReplyAsync(socket, ct);
                if (PrivateSshAuthentication.IsAcknowledged(reply)) return socket;
                if (!PrivateSshAuthentication.IsRetryableRefusal(reply) || attempt == MaxAttempts)
                    throw new IOException("Private SSH was refused by the relay.");
            }
            catch
            {
                socket.Dispose();
                throw;
            }

            socket.Dispose();
            await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
        }
    }

    private static async Task<byte[]> ReceiveReplyAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[MaxReplyBytes + 1];
        var length = 0;
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer.AsMemory(length), ct);
            if (received.MessageType == WebSocketMessageType.Close) throw new IOException("SSH relay closed the connection");
            length += received.Count;
            if (received.EndOfMessage) return buffer[..length];
            if (length == buffer.Length) return [];
        }
    }
}
