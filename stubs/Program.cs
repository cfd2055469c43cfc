// Stand-in servers for trying xtunnel on this machine (127.0.0.1 only); not part of the product.
//   dotnet run --project stubs -- [--roles tunnel,signin,cabinet,relay] [--control-port 12006] [--api-port 12005]
//       [--signin-port 12010] [--cabinet-port 12012] [--relay-port 12007] [--mux-port 7002] [--public-http-port 12080]
//       [--authority URL] [--relay-tls]
// The defaults match xtunnel's development defaults (TUNNEL_ENV=Development).
using Tunnel.Stubs;

var options = new Dictionary<string, string>(StringComparer.Ordinal);
for (var i = 0; i < args.Length; i++)
{
    if (args[i] is "-h" or "--help")
    {
        Console.WriteLine("Usage: Tunnel.Stubs [--roles tunnel,signin,cabinet,relay] [--control-port N] [--api-port N] [--signin-port N]");
        Console.WriteLine("                    [--cabinet-port N] [--relay-port N] [--mux-port N] [--public-http-port N] [--authority URL] [--relay-tls]");
        return 0;
    }

    if (args[i] == "--relay-tls")
    {
        options["relay-tls"] = "true";
    }
    else if (args[i].StartsWith("--", StringComparison.Ordinal) && i + 1 < args.Length)
    {
        options[args[i][2..]] = args[++i];
    }
    else
    {
        Console.Error.WriteLine($"Unknown argument: {args[i]}");
        return 2;
    }
}

int Port(string name, int fallback) => options.TryGetValue(name, out var value) ? int.Parse(value) : fallback;
var roles = (options.GetValueOrDefault("roles") ?? "tunnel,signin,cabinet,relay")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
var authority = options.GetValueOrDefault("authority");
var certificate = SelfSignedCertificate.Create();

var signIn = roles.Contains("signin") ? new SignInStandIn(Port("signin-port", SignInStandIn.DefaultPort)) : null;
var relay = roles.Contains("relay")
    ? new RelayStandIn(Port("relay-port", RelayStandIn.DefaultHttpPort), Port("mux-port", RelayStandIn.DefaultMuxPort),
        Port("public-http-port", RelayStandIn.DefaultPublicHttpPort), options.ContainsKey("relay-tls") ? certificate : null)
    : null;
var tunnel = roles.Contains("tunnel")
    ? new TunnelServerStandIn(certificate, Port("control-port", TunnelServerStandIn.DefaultControlPort),
        Port("api-port", TunnelServerStandIn.DefaultApiPort), authority, signIn)
    : null;
var cabinet = roles.Contains("cabinet") ? new CabinetStandIn(Port("cabinet-port", CabinetStandIn.DefaultPort), signIn, relay, authority) : null;

using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
using var terminate = System.Runtime.InteropServices.PosixSignalRegistration.Create(
    System.Runtime.InteropServices.PosixSignal.SIGTERM, signal => { signal.Cancel = true; stop.Cancel(); });

if (signIn is not null)
{
    await signIn.StartAsync();
    Console.WriteLine($"sign-in    {signIn.Authority} (device flow, approves at once)");
}

if (relay is not null)
{
    await relay.StartAsync();
    Console.WriteLine($"relay      bootstrap {relay.BootstrapEndpoint}, mux 127.0.0.1:{relay.MuxPort}{(relay.UplinkTls ? " (TLS)" : "")}, public HTTP 127.0.0.1:{relay.PublicHttpPort}");
}

if (tunnel is not null)
{
    await tunnel.StartAsync();
    Console.WriteLine($"tunnel     control plane 127.0.0.1:{tunnel.ControlPort} (TLS, self-signed), API http://127.0.0.1:{tunnel.ApiPort} (licence role: refuses)");
}

if (cabinet is not null)
{
    await cabinet.StartAsync();
    Console.WriteLine($"cabinet    {cabinet.BaseUrl}");
}

Console.WriteLine("Stand-ins running; Ctrl+C (or SIGTERM) stops them.");
try
{
    await Task.Delay(Timeout.Infinite, stop.Token);
}
catch (OperationCanceledException)
{
}

if (cabinet is not null) await cabinet.DisposeAsync();
if (tunnel is not null) await tunnel.DisposeAsync();
if (relay is not null) await relay.DisposeAsync();
if (signIn is not null) await signIn.DisposeAsync();
return 0;
