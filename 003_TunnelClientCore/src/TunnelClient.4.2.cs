using Microsoft.Extensions.Logging.Abstractions;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Tunnel2.TunnelServer.Client;
using static Tunnel.ClientCore.ConsoleHelper;

namespace Tunnel.ClientCore;

public sealed partial class TunnelClient : IDisposable
{
}
