using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Tunnel.ClientCore.Access;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Exceptions;
using Tunnel.ClientCore.Lifecycle;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.Wire;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel.ClientCore;

public sealed partial class TunnelClient : IDisposable
{
    /// <summary>
    /// Creates handshake payload for testing purposes.
    /// </summary>
    internal HandshakePayload CreateHandshakePayloadForTesting(string hardwareThumbprint, Guid? tunnelId)
    {
        return Handshake.HandshakePayloadFactory.Create(
            hardwareThumbprint,
            _tunnelClientOptions.SecretToken,
            _tunnelClientOptions.Protocol,
            tunnelId);
    }

    private bool ShouldAttemptReconnect()
    {
        // Circuit breaker: don't reconnect too frequently
        var timeSinceLastReconnect = DateTime.UtcNow - _lastReconnectTime;
        if (timeSinceLastReconnect.TotalMinutes > 5)
        {
            _reconnectAttempts = 0; // Reset counter after 5 minutes
        }

        if (_reconnectAttempts >= 5)
        {
            ConsoleHelper.WriteLine(
                $"[HEALTH] ⛔ Max reconnect attempts ({5}) exceeded. Manual intervention required.", ConsoleColor.Red);
            return false;
        }

        // Check if minimum time has passed since last attempt
        if (_reconnectAttempts > 0 && timeSinceLastReconnect.TotalSeconds < 30)
        {
            return false; // Still in backoff period
        }

        return true;
    }
}
