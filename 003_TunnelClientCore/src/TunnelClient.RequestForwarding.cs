/*
 * Decides at handshake whether this tunnel should come up. It also forwards one fully buffered
 * stream to the local backend once the server signals that the request is complete. For a stopped
 * desired state, the startup path publishes a StopRequested on the shared event bus and waits a
 * bounded time for the supervisor's dispatch outcome. It then falls back to running, throws when
 * versioned intent was granted, or parks until cancelled. The close-request path acknowledges the
 * stream, forwards the raw bytes through the reverse proxy (optionally behind the circuit
 * breaker), and ends with a CloseResponse or an error frame. Either way it removes and disposes
 * the stream's entry in the shared activeStreams map.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using Tunnel.ClientCore.CircuitBreaker;
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Exceptions;
using Tunnel.ClientCore.Http;
using Tunnel.ClientCore.Inspection;
using Tunnel.ClientCore.Observability;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Transport;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;

namespace Tunnel.ClientCore;

public sealed partial class TunnelClient : IDisposable
{
    // A handshake that states no desired state for this tunnel runs as usual.
    private async Task<StartupIntent> ApplyStartupIntentAsync(Guid tunnelId,
        IReadOnlyList<DesiredTunnelState>? desiredTunnelStates, Guid licenseId,
        CancellationToken cancellationToken)
    {
        // Only a Stopped intent involves the supervisor; Running and any other value are returned
        // at once, and the caller goes on to connect.
        var intent = ReadStartupIntent(desiredTunnelStates, tunnelId);
        if (intent != StartupIntent.Stopped)
        {
            ConsoleHelper.WriteLine(intent == StartupIntent.Running
                ? "[CLIENT INTENT] Desired state for this tunnel: running"
                : "[CLIENT INTENT] Desired state for this tunnel not stated - running as usual");
            return intent;
        }

        // With no event bus or no StopRequested subscriber, the stop is never published, and
        // Unreadable is returned, which the logged text treats as running as usual.
        if (_eventBus == null || _eventBus.GetSubscriberCount<StopRequested>() == 0)
        {
            // No supervisor to consume it: a client with no shell keeps running.
            ConsoleHelper.WriteLine("[CLIENT INTENT] Desired state for this tunnel is " +
                                    "stopped, but this client has no supervisor to hold it - running as usual");
            return StartupIntent.Unreadable;
        }
        // IntentVersion is read from this tunnel's desired-state entry only when versioned intent
        // was granted; Single throws if no entry or more than one entry matches the tunnel id, so
        // the list must hold exactly one entry for it.
        var stopRequested = new StopRequested
        {
            CommandId = Guid.NewGuid(),
            TunnelId = tunnelId,
            LicenseId = licenseId,
            IssuedBy = "reconcile",
            Reason = "desired state at handshake is stopped",
            AtHandshake = true,
            IntentVersion = _versionedIntentGranted
                ? desiredTunnelStates?.Single(state => state?.TunnelId == tunnelId).IntentVersion
                : null,
            RequireIntentVersion = _versionedIntentGranted,
        };
        _eventBus.Publish(stopRequested);
        ControlDispatchOutcome outcome;
        try
        {
            // WaitAsync bounds the wait by MaxControlDispatchBudget and throws TimeoutException
            // when the budget passes; the dispatch task itself is not cancelled by this.
            outcome = await stopRequested.Dispatched
                .WaitAsync(MaxControlDispatchBudget)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Under versioned intent, an unconfirmed stop blocks connecting by surfacing a
            // ServerException; without it, the unanswered stop degrades to running as usual.
            if (_versionedIntentGranted)
                throw new ServerException(
                    "The stopped tunnel state could not be applied. Waiting before connecting.");

            ConsoleHelper.WriteLine("[CLIENT INTENT] Desired state for this tunnel is stopped, " +
                                    "but the supervisor did not answer - running as usual");
            return StartupIntent.Unreadable;
        }

        // Only "applied" and "already-in-state" count as success; any other Result is handled like
        // the timeout: a throw under versioned intent, otherwise Unreadable with outcome.Reason
        // logged.
        if (outcome.Result is not "applied" and not "already-in-state")
        {
            if (_versionedIntentGranted)
                throw new ServerException(
                    "A newer tunnel state was received. Waiting before connecting.");

            ConsoleHelper.WriteLine("[CLIENT INTENT] Desired state for this tunnel is stopped, " +
                                    $"but the stop was not applied ({outcome.Reason}) - running as usual");
            return StartupIntent.Unreadable;
        }

        ConsoleHelper.WriteLine("[CLIENT INTENT] Desired state for this tunnel is stopped - not bringing it up");
        // No connection transition to report: the machine still sits in Init.
        _eventBus.Publish(new TunnelStateChanged
        {
            OldState = _stateMachine == null ? TunnelState.Init : _stateMachine.CurrentState,
            NewState = TunnelState.Stopped,
            Reason = stopRequested.Reason,
            DisconnectReason = DisconnectedReason.ControlPlaneStop,
        });
        // Hold until the supervisor stops this client.
        cancellationToken.ThrowIfCancellationRequested();
        // An infinite Task.Delay ends only through cancellation, which throws
        // OperationCanceledException, so a held tunnel leaves this method by that exception rather
        // than by returning Stopped; the check just before makes an already cancelled token throw
        // at once.
        await Task.Delay(Timeout.Infinite, cancellationToken).ConfigureAwait(false);
        return StartupIntent.Stopped;
    }

    private async Task HandleCloseRequestAsync(
        TunnelFrame frame,
        ReverseProxyService reverseProxy,
        ConcurrentDictionary<Guid, StreamState> activeStreams,
        TcpStreamHandler? tcpStreamHandler,
        IConnectionPool connectionPool,
        Guid sessionId,
        CancellationToken ct)
    {
        // WebSocket streams are torn down directly on a close request and never reach the backend
        // forwarding below.
        if (_webSocketStreams.ContainsKey(frame.StreamId))
        {
            ConsoleHelper.WriteLine($"[CLIENT WS] CloseRequestStream → teardown stream={frame.StreamId}");
            CleanupStream(frame.StreamId);
            return;
        }

        // A stream id with no HTTP buffer is handed to the TCP handler when one exists; only
        // without a TCP handler does the lookup below log and drop the request.
        if (!activeStreams.ContainsKey(frame.StreamId) && tcpStreamHandler != null)
        {
            await tcpStreamHandler.HandleCloseRequestAsync(frame.StreamId, ct);
            return;
        }

        if (!activeStreams.TryGetValue(frame.StreamId, out var stream))
        {
            ConsoleHelper.WriteLine($"[CLIENT CloseRequest] No active buffer for stream={frame.StreamId}");
            return;
        }

        // startTime is taken before the buffer is read and the ack is sent, so every duration
        // below covers the ack, the backend call and response streaming; for example, a 5 ms ack
        // plus a 40 ms backend call is reported as about 45 ms.
        var startTime = DateTimeOffset.UtcNow;
        byte[]? rawRequest = null;
        string? requestLine = null;

        try
        {
            try
            {
                // rawRequest stays null if ReadBuffer throws; the catch block checks for that
                // before parsing metadata.
                rawRequest = stream.ReadBuffer();
                try
                {
                    // Only the first 200 bytes are decoded, enough for a line like "GET /api
                    // HTTP/1.1\r\n"; splitting on '\n' and trimming drops the trailing '\r'.
                    // requestLine serves only logs and the fallback path in the failure event.
                    var firstLine = Encoding.UTF8
                        .GetString(rawRequest.Take(Math.Min(200, rawRequest.Length)).ToArray())
                        .Split('\n')
                        .FirstOrDefault() ?? "";
                    requestLine = firstLine.Trim();
                }
                catch
                {
                    requestLine = "[unable to parse]";
                }

                ConsoleHelper.WriteLine(
                    $"[CLIENT CloseRequest] Starting processing stream={frame.StreamId}, queueSize={_backendQueue.Reader.Count}");

                // The CloseRequestAck is sent before the backend is contacted, so the server hears
                // the request was taken even when forwarding later fails.
                await connectionPool.SendFrameAsync(
                    frame.StreamId,
                    new TunnelFrame
                    {
                        Type = TunnelFrameType.CloseRequestAck,
                        SessionId = sessionId,
                        StreamId = frame.StreamId,
                    },
                    ct);

                // The writer sends response bytes back over the pool as they arrive and keeps
                // StatusCode and TotalBytesWritten, which the completion events read after
                // forwarding.
                var proxyStream = new ProxyStreamingWriter(
                    connectionPool, sessionId, frame.StreamId, _limitEnforcer, _correlation);
                // The stream's own token lets this request be cancelled on its own; ct is used
                // when the stream has no token source.
                var cancellationToken = stream.CancellationTokenSource?.Token ?? ct;

                ConsoleHelper.WriteLine($"[CLIENT] Starting backend request: Stream={frame.StreamId}, Request={requestLine}");

                PublishHttpRequestStarted(frame.StreamId, rawRequest);

                if (_circuitBreaker != null)
                {
                    try
                    {
                        // The breaker wraps the whole ForwardAsync call; its open-state rejection
                        // is rewrapped as a plain Exception so it flows into the same catch as
                        // other forwarding failures and ends in an error frame.
                        await _circuitBreaker.ExecuteAsync(
                            async () => await reverseProxy.ForwardAsync(rawRequest, proxyStream, cancellationToken),
                            cancellationToken);
                    }
                    catch (CircuitBreakerOpenException ex)
                    {
                        ConsoleHelper.WriteLine("[CLIENT] Circuit Breaker OPEN - request rejected: " + ex.Message);
                        throw new Exception("Circuit breaker open: " + ex.Message, ex);
                    }
                }
                else
                {
                    await reverseProxy.ForwardAsync(rawRequest, proxyStream, cancellationToken);
                }

                ConsoleHelper.WriteLine($"[CLIENT] Backend request completed: Stream={frame.StreamId}");

                // CloseResponse marks the end of the response and is sent only after ForwardAsync
                // has returned.
                await connectionPool.SendFrameAsync(
                    frame.StreamId,
                    new TunnelFrame
                    {
                        Type = TunnelFrameType.CloseResponse,
                        SessionId = sessionId,
                        StreamId = frame.StreamId,
                    },
                    ct);

                var duration = DateTimeOffset.UtcNow - startTime;
                ConsoleHelper.WriteLine(
                    $"[CLIENT CloseRequest] Completed stream={frame.StreamId} in {duration.TotalMilliseconds:F0}ms");

                stream.State = StreamStateEnum.Closed;
                _metrics.RecordStreamCompleted();

                PublishHttpRequestCompleted(frame.StreamId, rawRequest, proxyStream, duration);
            }
            catch (Exception ex)
            {
                var duration = DateTimeOffset.UtcNow - startTime;
                var exceptionType = ex.GetType().Name;
                // Timeout detection also matches the message text in two casings: a message
                // containing "timeout" or "Timeout" counts, one containing only "TIMEOUT" does
                // not.
                var isTimeout = ex is TaskCanceledException || ex is TimeoutException ||
                                ex.Message.Contains("timeout") || ex.Message.Contains("Timeout");
                var outcome = ClassifyForwardFailure(ex, ct);

                ConsoleHelper.WriteLine(
                    $"[CLIENT] {outcome.Icon} {requestLine ?? "request"} — {outcome.StatusText} " +
                    $"({duration.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture)}s)");

                if (isTimeout)
                {
                    ConsoleHelper.WriteLine(
                        $"[CLIENT] ⏱\uFE0F  TIMEOUT! Stream={frame.StreamId}, Duration={duration.TotalSeconds:F1}s, Type={exceptionType}");
                    ConsoleHelper.WriteLine("[CLIENT] ⏱\uFE0F  Exception: " + ex.Message);
                }
                else
                {
                    ConsoleHelper.WriteLine(
                        $"[CLIENT CloseRequest] Error forwarding stream={frame.StreamId} after {duration.TotalMilliseconds:F0}ms: {exceptionType}: {ex.Message}");
                }

                PublishHttpRequestFailed(frame.StreamId, rawRequest, requestLine, outcome, duration);

                _metrics.RecordStreamFailed(ex.Message);

                var errorFrame = TunnelFrameFactory.CreateErrorFrame(
                    sessionId,
                    frame.StreamId,
                    StreamErrorCode.BackendError,
                    "Failed to forward request: " + ex.Message,
                    null);

                // The error frame is best effort: a failed send is swallowed, so the finally block
                // still releases the stream.
                try
                {
                    await connectionPool.SendFrameAsync(frame.StreamId, errorFrame, ct);
                }
                catch
                {
                }
            }
        }
        finally
        {
            // TryRemove lets only one caller release the stream, so the limit enforcer's close
            // record and the disposal of buffer, semaphores, send controller and token source
            // happen at most once, on success and failure alike.
            if (activeStreams.TryRemove(frame.StreamId, out var removed))
            {
                _limitEnforcer.RecordStreamClosed(frame.StreamId);
                removed.DisposeBuffer();
                removed.DataAvailableSemaphore?.Dispose();
                removed.BackpressureSemaphore?.Dispose();
                removed.SendController?.Dispose();
                removed.CancellationTokenSource?.Dispose();
            }
        }
    }

    /// <summary>
    /// Serves a whole request through <paramref name="serve"/> (the reverse proxy, which answers the
    /// stream itself) and publishes the same request events as the close handler above.
    /// </summary>
    private async Task ServeHttpRequestAsync(Guid streamId, byte[] rawRequest,
        Func<Task<(ProxyStreamingWriter Writer, Exception? Failure)>> serve, CancellationToken ct)
    {
        var startTime = DateTimeOffset.UtcNow;
        PublishHttpRequestStarted(streamId, rawRequest);
        var (proxyStream, failure) = await serve();
        var duration = DateTimeOffset.UtcNow - startTime;
        if (failure == null)
            PublishHttpRequestCompleted(streamId, rawRequest, proxyStream, duration);
        else
            PublishHttpRequestFailed(streamId, rawRequest, null, ClassifyForwardFailure(failure, ct), duration);
    }

    private void PublishHttpRequestStarted(Guid requestId, byte[] rawRequest)
    {
        if (_tunnelClientOptions.Protocol == SessionProtocol.Http &&
            _tunnelClientOptions.InspectLevel >= InspectLevel.Basic &&
            _eventBus != null)
        {
            // ParseRequest yields method and path, or no value when the bytes do not
            // parse, in which case no start event is published.
            var metadata = HttpRequestMetadataParser.ParseRequest(rawRequest);
            if (metadata.HasValue)
            {
                _eventBus.Publish(new HttpRequestStarted
                {
                    RequestId = requestId,
                    Method = metadata.Value.Item1,
                    Path = metadata.Value.Item2,
                });
            }
        }
    }

    private void PublishHttpRequestCompleted(Guid requestId, byte[] rawRequest, ProxyStreamingWriter proxyStream,
        TimeSpan duration)
    {
        if (_tunnelClientOptions.Protocol == SessionProtocol.Http &&
            _tunnelClientOptions.InspectLevel >= InspectLevel.Basic &&
            _eventBus != null)
        {
            var metadata = HttpRequestMetadataParser.ParseRequest(rawRequest);
            // Both completion events need a status code, so a reply for which the writer
            // recorded none publishes neither.
            if (metadata.HasValue && proxyStream.StatusCode.HasValue)
            {
                _eventBus.Publish(new HttpRequestCompletedMeta
                {
                    Method = metadata.Value.Item1,
                    Path = metadata.Value.Item2,
                    StatusCode = proxyStream.StatusCode.Value,
                    DurationMs = (long)duration.TotalMilliseconds,
                    BytesIn = rawRequest.Length,
                    BytesOut = proxyStream.TotalBytesWritten,
                });

                var outcome = RequestOutcomeClassifier.FromStatusCode(
                    proxyStream.StatusCode.Value, proxyStream.TotalBytesWritten, false);

                _eventBus.Publish(new HttpRequestOutcomeReported
                {
                    RequestId = requestId,
                    Method = metadata.Value.Item1,
                    Path = metadata.Value.Item2,
                    Category = outcome.Category,
                    Icon = outcome.Icon,
                    StatusText = outcome.StatusText,
                    Elapsed = duration,
                    StatusCode = proxyStream.StatusCode.Value,
                    BytesOut = proxyStream.TotalBytesWritten,
                });
            }
        }
    }

    private RequestOutcome ClassifyForwardFailure(Exception ex, CancellationToken ct)
    {
        // Only the caller's ct marks a shutdown; a request cancelled through its stream
        // token is classified with CancellationReason.None.
        var cancellationReason = ct.IsCancellationRequested
            ? CancellationReason.Shutdown
            : CancellationReason.None;
        return RequestOutcomeClassifier.FromException(
            ex,
            _tunnelClientOptions.BackendHost,
            _tunnelClientOptions.BackendPort,
            _backendReadTimeout,
            cancellationReason,
            ConsoleCapabilities.UseAsciiIcons);
    }

    private void PublishHttpRequestFailed(Guid requestId, byte[]? rawRequest, string? requestLine,
        RequestOutcome outcome, TimeSpan duration)
    {
        if (_tunnelClientOptions.Protocol == SessionProtocol.Http &&
            _tunnelClientOptions.InspectLevel >= InspectLevel.Basic &&
            _eventBus != null)
        {
            // When ReadBuffer threw, rawRequest is null and the event falls back to "?"
            // for the method and to requestLine or "?" for the path.
            var metadata = rawRequest == null
                ? null
                : HttpRequestMetadataParser.ParseRequest(rawRequest);

            _eventBus.Publish(new HttpRequestOutcomeReported
            {
                RequestId = requestId,
                Method = metadata?.Item1 ?? "?",
                Path = metadata?.Item2 ?? requestLine ?? "?",
                Category = outcome.Category,
                Icon = outcome.Icon,
                StatusText = outcome.StatusText,
                Elapsed = duration,
            });
        }
    }
}
