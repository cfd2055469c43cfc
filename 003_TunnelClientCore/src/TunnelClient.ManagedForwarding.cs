/*
 * Publishes a one-time readiness event only when the authenticated session state, the options and
 * the managed configuration projection all agree, and an interlocked flag lets only the first
 * passing call publish. Control answers copy the routing, issuer and deadline fields of the
 * incoming envelope, so each reply addresses the command it answers. Receipts are also filtered by
 * session, command id and digest before they are sent. The WebSocket pump reads the backend until
 * EOF or cancellation, and on every exit it sends a close frame and cleans up the stream. A
 * stale-session event clears the tunnel id and faults the pending connection task.
 */
using Microsoft.Extensions.Logging;
using NReco.Logging.File;
using Polly.Retry;
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Exceptions;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Logging;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel.ClientCore.WebSocket;
using Tunnel2.ProxyEntry.Client;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.V2;

namespace Tunnel.ClientCore;

public sealed partial class TunnelClient : IDisposable
{
    /// <summary>
    /// Builds a read result that sets only the version, the requested kind, the given availability
    /// string and the original command id, so the reply can still be matched to its request.
    /// </summary>
    private static RemoteConfigurationReadResult Unavailable(
        RemoteConfigurationRead selection,
        string availability) => new()
        {
            V = 1,
            Kind = selection.Kind,
            Availability = availability,
            OriginalCommandId = selection.OriginalCommandId
        };

    /// <summary>
    /// Copies every routing and timing field of the query and changes only the operation name and
    /// the attached result, so the report goes to the same command, license, tunnel and client
    /// instance.
    /// </summary>
    private static ControlEnvelope ReadAnswer(
        ControlEnvelope query,
        RemoteConfigurationReadResult result) => new()
        {
            V = query.V,
            Op = "configuration-read-report",
            CommandId = query.CommandId,
            LicenseId = query.LicenseId,
            TunnelId = query.TunnelId,
            ExpectedClientInstanceId = query.ExpectedClientInstanceId,
            IssuedBy = query.IssuedBy,
            IssuedAtUtc = query.IssuedAtUtc,
            DeadlineUtc = query.DeadlineUtc,
            ConfigurationReadResult = result
        };

    /// <summary>
    /// Returns true only for the single call that publishes the event; any failed check, any thrown
    /// exception or an earlier publish gives false.
    /// </summary>
    internal bool PublishManagedForwardingReady(
        Task frameLoop,
        TcpStreamHandler? tcpHandler,
        Guid sessionId,
        CancellationToken ct)
    {
        var run = _tunnelClientOptions.ManagedRunContext;
        // Every condition must hold at once: a managed run exists, the uplinks are ready, the
        // session is the authenticated one, the protocol has not changed since authentication,
        // this client owns its slot, the tunnel and license ids are known and non-empty, the
        // handler is the managed frame handler, the frame loop is still running, and exactly the
        // configured number of backend workers exist with none finished.
        if (run is null || ct.IsCancellationRequested || !_managedUplinksReady ||
            _eventBus is null ||
            sessionId == Guid.Empty || sessionId != _authenticatedSessionId ||
            _authenticatedProtocol != _tunnelClientOptions.Protocol ||
            _autoTunnelSlot is not { OwnsSlot: true } slot || slot.ClientInstanceId == Guid.Empty ||
            _tunnelId is not { } tunnelId || tunnelId == Guid.Empty ||
            _licenseId is not { } licenseId || licenseId == Guid.Empty ||
            _activeStreams is null ||
            !ReferenceEquals(tcpHandler, _managedFrameHandler) ||
            frameLoop.IsCompleted ||
            _backendWorkers.Length != _maxConcurrentBackendRequests ||
            _backendWorkers.Any(static x => x.IsCompleted))
            return false;
        // TCP sessions need a handler configured for the same backend host, port, session and
        // connection limit; other protocols must have no handler and a TCP connection limit of
        // zero.
        if (_tunnelClientOptions.Protocol == SessionProtocol.Tcp
            ? tcpHandler is null || !tcpHandler.MatchesConfiguration(
                _tunnelClientOptions.BackendHost,
                _tunnelClientOptions.BackendPort,
                sessionId,
                _tunnelClientOptions.MaxConcurrentTcpConnections)
            : tcpHandler is not null || _tunnelClientOptions.MaxConcurrentTcpConnections != 0)
            return false;

        try
        {
            var projection = _tunnelClientOptions.ManagedConfiguration?.ReadProjection();
            // The projection must describe the same tunnel and run revision, and RuntimeRevision
            // is preferred when present; a projection with Revision 7 and RuntimeRevision 8
            // matches only a run at revision 8.
            if (projection is null || projection.TunnelId != tunnelId ||
                (projection.RuntimeRevision ?? projection.Revision) != run.Revision ||
                projection.Protocol != _tunnelClientOptions.Protocol ||
                projection.MaxConcurrentTcpConnections !=
                _tunnelClientOptions.MaxConcurrentTcpConnections)
                return false;
            // The atomic change from 0 to 1 stops concurrent or repeated callers from publishing
            // twice; once the flag is set, later calls return false here.
            if (Interlocked.CompareExchange(ref _managedReadyPublished, 1, 0) != 0)
                return false;
            _eventBus.Publish(new ManagedForwardingReady(
                run.HostInstanceId,
                run.RunId,
                _managedAttemptId,
                sessionId,
                slot.ClientInstanceId,
                licenseId,
                tunnelId,
                run.Revision,
                _tunnelClientOptions.Protocol,
                _tunnelClientOptions.MaxConcurrentTcpConnections,
                projection.Revision));
            return true;
        }
        catch (Exception)
        {
            // Exceptions from reading the projection or publishing are swallowed and reported as
            // not ready.
            return false;
        }
    }

    private static readonly TimeSpan MinControlDispatchBudget = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan MaxControlDispatchBudget = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Runs before each retry wait of the bootstrap retry pipeline: it declares the coming delay
    /// through LeaseDeclaringWait, then logs it. Polly's AttemptNumber is zero-based, so the first
    /// retry prints attempt #1.
    /// </summary>
    private ValueTask OnBootstrapRetryAsync(OnRetryArguments<object> args)
    {
        LeaseDeclaringWait.Before(_tunnelClientOptions.AutoTunnelIdentity, args.RetryDelay);
        var delaySecs = args.RetryDelay.TotalSeconds;

        // An outcome that holds a result instead of an exception has no message, so a fixed
        // fallback text is logged.
        var reason = args.Outcome.Exception?.Message ?? "Unknown error";

        ConsoleHelper.WriteLine(
            $"[BOOTSTRAP] Request failed. Retrying in {delaySecs:F1}s (attempt #{args.AttemptNumber + 1})");
        ConsoleHelper.WriteLine(
            $"[BOOTSTRAP]    Reason: {reason}");

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Clearing the tunnel id makes PublishManagedForwardingReady refuse until a tunnel id is set
    /// again. TrySetException does nothing if the connection task has already completed, and the
    /// null check covers the case where no task exists.
    /// </summary>
    private Task HandleSessionStaleAsync(DataPlaneSessionStale evt)
    {
        _tunnelId = null;
        _connectionFailedTcs?.TrySetException(new ServerException(evt.Reason));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Holds the identities and collaborators that a managed configuration read or receipt is bound
    /// to; the connection pool is optional and defaults to null.
    /// </summary>
    private sealed record ManagedReadSession(
        Guid Session,
        Guid License,
        Guid Tunnel,
        SessionProtocol Protocol,
        AutoTunnelSlot Slot,
        ManagedRunContext Run,
        IManagedConfigurationController Controller,
        IConnectionPool? Pool = null);

    // WebSocket client stream handling helpers
    private async Task HandleWebSocketClientToBackendAsync(
        WebSocketStreamContext wsContext,
        ProxyStreamingWriter proxyStream,
        IConnectionPool connectionPool,
        Guid sessionId)
    {
        // One buffer serves the whole stream; each write forwards exactly bytesRead bytes, so
        // stale bytes from earlier reads are never sent.
        var buffer = new byte[65536]; // 64KB

        try
        {
            while (!wsContext.Cts.Token.IsCancellationRequested)
            {
                // Read from local backend
                var bytesRead = await wsContext.BackendStream.ReadAsync(buffer, wsContext.Cts.Token);

                if (bytesRead == 0)
                {
                    ConsoleHelper.WriteLine($"[CLIENT WS] Backend closed connection");
                    break; // EOF
                }

                // Send to server immediately through pool
                await proxyStream.WriteAsync(buffer.AsMemory(0, bytesRead), wsContext.Cts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // Normal path: context cancelled.
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT WS] Backend→Client error: {ex.Message}");
        }
        finally
        {
            // Notify server that client has finished sending data
            try
            {
                // CancellationToken.None is used because the context token may already be
                // cancelled here, and the close frame must still go out so the server learns that
                // this side stopped sending.
                await connectionPool.SendFrameAsync(wsContext.StreamId, new TunnelFrame
                {
                    Type = TunnelFrameType.CloseResponseStream,
                    SessionId = sessionId,
                    StreamId = wsContext.StreamId,
                    Metadata = _correlation.GetFrameMetadata(wsContext.StreamId)
                }, CancellationToken.None);
                ConsoleHelper.WriteLine($"[CLIENT WS] Sent CloseResponseStream");
            }
            catch
            {
                // Ignore errors while closing
            }

            // Clean up WebSocket context
            CleanupStream(wsContext.StreamId);
        }
    }

    private async Task SendManagedConfigurationReceiptAsync(
        ManagedReadSession binding,
        ControlEnvelope command,
        ManagedConfigurationReceipt receipt,
        IConnectionPool pool,
        Guid session,
        TimeProvider clock,
        long started,
        TimeSpan budget,
        CancellationToken ct)
    {
        // A receipt that names a different session is dropped silently.
        if (receipt.OriginalSessionId is { } originalSession && originalSession != binding.Session)
            return;
        // Applied receipts produce no report here.
        if (receipt.State == "applied")
            return;
        // For the stored, reconnecting and failed states, the receipt must name this session and
        // this command and carry a digest equal to one computed from the command, compared
        // case-insensitively. If the digest cannot be computed, the receipt is dropped. Other
        // states skip these checks.
        if (receipt.State is "stored" or "reconnecting" or "failed" &&
            (receipt.OriginalSessionId != binding.Session ||
             receipt.OriginalCommandId != command.CommandId ||
             !RemoteConfigurationVocabulary.TryComputeAgentCommandDigestV1(
                 command, out var digest) ||
             !string.Equals(digest, receipt.CommandDigest,
                 StringComparison.OrdinalIgnoreCase)))
            return;

        var answer = new ControlEnvelope
        {
            V = command.V,
            Op = "configuration-report",
            CommandId = command.CommandId,
            LicenseId = command.LicenseId,
            TunnelId = command.TunnelId,
            ExpectedClientInstanceId = command.ExpectedClientInstanceId,
            IssuedBy = command.IssuedBy,
            IssuedAtUtc = command.IssuedAtUtc,
            DeadlineUtc = command.DeadlineUtc,
            ConfigurationReceipt = new RemoteConfigurationReceipt
            {
                V = 1,
                State = receipt.State,
                Revision = receipt.Revision,
                ReasonCode = receipt.ReasonCode
            }
        };
        // The answer is validated before sending, and an invalid answer is dropped without
        // logging.
        if (RemoteConfigurationVocabulary.IsValid(answer, true, out _))
            await SendManagedAnswerAsync(binding, pool, session, command, answer,
                clock, started, budget, ct)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Logs that the direct control-plane port failed and that the WSS URL on port 443 is tried
    /// next.
    /// </summary>
    private void LogControlPlaneDirectFailure(Uri wssControlUrl, string reason) =>
        ConsoleHelper.WriteLine(
            $"[CLIENT] Control-plane direct :{_tunnelClientOptions.TunnelServerPort} failed ({reason}) — WSS:443 rescue → {wssControlUrl}");

    /// <summary>
    /// The same level is used both as the builder minimum and as the file provider's own threshold.
    /// </summary>
    private static void ConfigureFileLogging(ILoggingBuilder builder, LogLevel logLevel, string logFilePath)
    {
        builder.SetMinimumLevel(logLevel);
        builder.AddProvider(new FileLoggerProvider(logFilePath, new FileLoggerOptions { MinLevel = logLevel }));
    }

    private async ValueTask<BootstrapResponse> GetUplinkBootstrapAsync(
        NegotiatedAttachCredential attachCredential,
        HttpClient httpClient,
        BootstrapClient bootstrapClient,
        SessionNegotiationResponseV2 sessionNegotiationResponse,
        Guid sessionId,
        CancellationToken ct)
    {
        // Checks the negotiated credential against the current UTC time before the request, then
        // declares the HTTP client timeout as the coming wait.
        attachCredential.EnsureFresh(DateTimeOffset.UtcNow);
        LeaseDeclaringWait.Before(_tunnelClientOptions.AutoTunnelIdentity, httpClient.Timeout);
        return await bootstrapClient.GetUplinkEndpointAsync(
            sessionNegotiationResponse.BootstrapEndpoint, sessionId, ct);
    }
}
