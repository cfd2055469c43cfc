// Stand-in: the small web host every HTTP stand-in runs on (Kestrel on 127.0.0.1 only, quiet logging).
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Logging;

namespace Tunnel.Stubs;

public static class StandInWebHost
{
    /// <summary>A web application bound to 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static WebApplication Create(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        return builder.Build();
    }

    /// <summary>The port a started application listens on.</summary>
    public static int BoundPort(WebApplication app) => new Uri(app.Urls.First()).Port;
}
