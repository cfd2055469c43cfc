using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Tunnel.Tests;

/// <summary>
/// A tiny HTTP server on 127.0.0.1 for command tests: every request goes to <c>handle</c>, which returns
/// the status and JSON body to answer with. Requests are recorded as "METHOD /path".
/// </summary>
internal sealed class LoopbackHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<HttpListenerRequest, (int Status, string Body)> _handle;

    public LoopbackHttpServer(Func<HttpListenerRequest, (int Status, string Body)> handle)
    {
        _handle = handle;
        Port = FreePort();
        BaseUrl = $"http://127.0.0.1:{Port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    public int Port { get; }
    public string BaseUrl { get; }
    public List<string> Requests { get; } = [];

    /// <summary>A loopback port that nothing listens on (taken and released at once).</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            lock (Requests) Requests.Add($"{context.Request.HttpMethod} {context.Request.Url!.AbsolutePath}");
            var (status, body) = _handle(context.Request);
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
