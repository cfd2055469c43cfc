using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipelines;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Nerdbank.Streams;
using Tunnel.ClientCore.CircuitBreaker;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Lifecycle;
using Tunnel.ClientCore.Monitoring;
using Tunnel.ClientCore.Reconnect;
using Tunnel.ClientCore.StateMachine;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Telemetry;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel.ClientCore.WebSocket;
using Tunnel2.ProxyEntry.Client;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Exceptions;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Validation;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

namespace Tunnel.ClientCore;

/// <summary>
/// Обновленный TunnelClient для работы с обновленным ProxyEntry
/// Поддерживает разделение control plane и data plane через отдельные каналы
/// </summary>
public sealed partial class TunnelClient : IDisposable
{
    public async Task RunAsync(CancellationToken externalToken = default)
    {
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
        var ct = _cancellationTokenSource.Token;

        await OuterReconnectLoopAsync(ct);
    }

    /// <summary>
    /// Runs sessions until the token is cancelled or one fails for good: each attempt is a full
    /// StartAsync (handshake, bootstrap, uplink), retried with back-off as the default policy
    /// says. Stop cancels the running session and ends the loop with it.
    /// </summary>
    private Task OuterReconnectLoopAsync(CancellationToken ct)
    {
        var run = _cancellationTokenSource!;
        return ReconnectLoop.RunAsync(
            async token =>
            {
                try
                {
                    await StartAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ReferenceEquals(_cancellationTokenSource, run)
                                                         && _cancellationTokenSource?.IsCancellationRequested == true)
                {
                    // Stop() cancelled this session's source, not the run's.
                    run.Cancel();
                    throw;
                }
            },
            _wakeSignal,
            DefaultRetryPolicy.ShouldRetry,
            null,
            _tunnelClientOptions.AutoTunnelIdentity,
            ct);
    }
}
