using System.Collections.Concurrent;
using Tunnel.ClientCore.Transport;

namespace Tunnel.ClientCore.WebSocket;

/// <summary>
/// A WebSocket open to the backend, known by the Sec-WebSocket-Key of its upgrade, and the
/// stream that currently relays it. A repeated upgrade with the same key moves the relay to the
/// new stream instead of opening a second backend connection.
/// </summary>
public sealed class WebSocketProxy
{
    private static readonly ConcurrentDictionary<string, WebSocketProxy> Open = new();

    internal WebSocketProxy(string key, string backendHost, WebSocketStreamContext context, byte[] handshakeResponse, ProxyStreamingWriter writer, Guid streamId)
    {
        Key = key;
        BackendHost = backendHost;
        Context = context;
        HandshakeResponse = handshakeResponse;
        Writer = writer;
        StreamId = streamId;
    }

    /// <summary>Backend "host:port".</summary>
    public string BackendHost { get; }

    internal string Key { get; }
    internal WebSocketStreamContext Context { get; }

    /// <summary>The backend's 101 answer, replayed to a stream the relay moves to.</summary>
    internal byte[] HandshakeResponse { get; }

    internal ProxyStreamingWriter Writer { get; set; }
    internal Guid StreamId { get; set; }

    internal static WebSocketProxy? Find(string key) => Open.GetValueOrDefault(key);

    internal void Register() => Open[Key] = this;

    internal void Unregister() => Open.TryRemove(new KeyValuePair<string, WebSocketProxy>(Key, this));
}
