/*
 * Handles two tunnel frame types on the client side of a stream, and both share the activeStreams
 * dictionary that the caller passes in. An open-stream frame reads the stream metadata and sends
 * TCP connects to the TCP handler. Any other stream is checked against the stream limits,
 * registered as a StreamState, and, for the "Ws" protocol, connected straight to the backend
 * socket. A close-request frame takes that stream's buffered request, sends CloseResponse,
 * forwards the request through the reverse proxy (optionally inside a circuit breaker) and then
 * sends CloseRequest, or an error frame on failure. The stream's entry is always removed and its
 * resources released at the end.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using Tunnel.ClientCore.Http;
using Tunnel.ClientCore.Inspection;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.WebSocket;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;

namespace Tunnel.ClientCore;

public sealed partial class TunnelClient
{
    /// <summary>
    /// Handles a close-request frame: forwards the buffered request to the backend through the tunnel.
    /// </summary>
    private async Task HandleCloseRequestFrameAsync(TunnelFrame frame, ConcurrentDictionary<Guid, StreamState> activeStreams, TcpStreamHandler? tcpStreamHandler, CancellationToken ct, IConnectionPool connectionPool, Guid sessionId, ReverseProxyService reverseProxy)
    {
        // WebSocket streams also get an activeStreams entry when opened, so this check must come
        // first; without it their close would be forwarded as an HTTP request. They go to
        // CleanupStream and no frame is sent from here.
        if (this._webSocketStreams.ContainsKey(frame.StreamId))
        {
            ConsoleHelper.WriteLine($"[CLIENT WS] CloseRequestStream → teardown stream={frame.StreamId}");
            CleanupStream(frame.StreamId);
            return;
        }
        // A stream absent from activeStreams is assumed to be TCP whenever a TCP handler exists;
        // only without a handler does it reach the "no active buffer" log below.
        if (!activeStreams.ContainsKey(frame.StreamId) && tcpStreamHandler != null)
        {
            await tcpStreamHandler.HandleCloseRequestAsync(frame.StreamId, ct);
            return;
        }

        // Reached only for an unknown stream with no TCP handler: it is logged and nothing is sent
        // back.
        if (!activeStreams.TryGetValue(frame.StreamId, out var streamState))
        {
            ConsoleHelper.WriteLine($"[CLIENT CloseRequest] No active buffer for stream={frame.StreamId}");
            return;
        }

        var startTime = DateTimeOffset.UtcNow;
        byte[]? rawRequest = null;
        string? methodPath = null;

        try
        {
            // If this throws, rawRequest stays null, and the error path below checks for that
            // before parsing.
            rawRequest = streamState.ReadBuffer();

            try
            {
                // Builds a log label from the request line by decoding at most the first 200 bytes
                // and keeping the text before the first '\n'. For example, "GET /api
                // HTTP/1.1\r\nHost: x" yields "GET /api HTTP/1.1" once Trim removes the '\r'.
                methodPath = System.Text.Encoding.UTF8
                    .GetString(rawRequest.Take(Math.Min(200, rawRequest.Length)).ToArray())
                    .Split('\n')
                    .FirstOrDefault() ?? "";
                methodPath = methodPath.Trim();
            }
            catch { methodPath = "[unable to parse]"; }

            ConsoleHelper.WriteLine($"[CLIENT CloseRequest] Starting processing stream={frame.StreamId}, queueSize={_backendQueue.Reader.Count}");

            // CloseResponse is sent before the backend is contacted, so it always goes out ahead
            // of any response data written for this stream.
            await connectionPool.SendFrameAsync(frame.StreamId, new TunnelFrame
            {
                Type = TunnelFrameType.CloseResponse,
                SessionId = sessionId,
                StreamId = frame.StreamId
            }, ct);

            // The writer streams the backend response back through the pool for this stream and
            // records StatusCode and TotalBytesWritten, which the completion events read later.
            var proxyStream = new ProxyStreamingWriter(connectionPool, sessionId, frame.StreamId, _limitEnforcer, _correlation);
            // Uses the per-stream token so that only this forward can be cancelled; it falls back
            // to the session token when the state carries no source.
            var cancellationToken = streamState.CancellationTokenSource?.Token ?? ct;

            ConsoleHelper.WriteLine($"[CLIENT] Starting backend request: Stream={frame.StreamId}, Request={methodPath}");
            // The started, completed and error events are all gated by the same three conditions:
            // HttpProxy protocol, Meta inspection or higher, and an event bus. No started event is
            // published if the request cannot be parsed.
            if (_tunnelClientOptions.Protocol == SessionProtocol.HttpProxy
                && _tunnelClientOptions.InspectLevel >= InspectLevel.Meta
                && _eventBus != null)
            {
                var meta = HttpRequestMetadataParser.ParseRequest(rawRequest);
                if (meta is not null)
                    _eventBus.Publish(new Tunnel.ClientCore.Events.HttpRequestStarted { RequestId = frame.StreamId, Method = meta.Value.Method, Path = meta.Value.Path });
            }
            if (_circuitBreaker != null)
            {
                try
                {
                    // An open breaker is rethrown as a plain Exception, so it takes the common
                    // catch path below and ends as an UpstreamFailed error frame.
                    await _circuitBreaker.ExecuteAsync(async () =>
                    {
                        await reverseProxy.ForwardAsync(rawRequest, proxyStream, cancellationToken);
                    }, cancellationToken);
                }
                catch (Tunnel.ClientCore.CircuitBreaker.CircuitBreakerOpenException ex)
                {
                    ConsoleHelper.WriteLine($"[CLIENT] Circuit Breaker OPEN - request rejected: {ex.Message}");
                    throw new Exception($"Circuit breaker open: {ex.Message}", ex);
                }
            }
            else
            {
                await reverseProxy.ForwardAsync(rawRequest, proxyStream, cancellationToken);
            }

            ConsoleHelper.WriteLine($"[CLIENT] Backend request completed: Stream={frame.StreamId}");

            // Sent only after ForwardAsync returns, marking the end of the response for this
            // stream. It uses the session token, not the stream token.
            await connectionPool.SendFrameAsync(frame.StreamId, new TunnelFrame
            {
                Type = TunnelFrameType.CloseRequest,
                SessionId = sessionId,
                StreamId = frame.StreamId
            }, ct);

            var elapsed = DateTimeOffset.UtcNow - startTime;
            ConsoleHelper.WriteLine($"[CLIENT CloseRequest] Completed stream={frame.StreamId} in {elapsed.TotalMilliseconds:F0}ms");

            // Marked closed and counted as completed only on success; the catch path records a
            // failure instead.
            streamState.State = StreamStateEnum.Closed;
            _metrics.RecordStreamCompleted();

            // HTTP request terminal event (completed path).
            if (_tunnelClientOptions.Protocol == SessionProtocol.HttpProxy
                && _tunnelClientOptions.InspectLevel >= InspectLevel.Meta
                && _eventBus != null)
            {
                var meta = HttpRequestMetadataParser.ParseRequest(rawRequest);
                if (meta is not null)
                {
                    // Completion and outcome events need a captured status code; if the writer
                    // never saw one, this path publishes nothing.
                    if (proxyStream.StatusCode is { } statusCode)
                    {
                        _eventBus.Publish(new Tunnel.ClientCore.Events.HttpRequestCompletedMeta
                        {
                            Method = meta.Value.Method,
                            Path = meta.Value.Path,
                            StatusCode = proxyStream.StatusCode.Value,
                            DurationMs = (long)elapsed.TotalMilliseconds,
                            BytesIn = rawRequest.Length,
                            BytesOut = proxyStream.TotalBytesWritten,
                        });
                        // Semantic outcome event alongside the completion event.
                        var outcome = Tunnel.ClientCore.Observability.RequestOutcomeClassifier
                            .FromStatusCode(proxyStream.StatusCode.Value, proxyStream.TotalBytesWritten, false);
                        _eventBus.Publish(new Tunnel.ClientCore.Events.HttpRequestOutcomeReported
                        {
                            RequestId = frame.StreamId, Method = meta.Value.Method, Path = meta.Value.Path,
                            Category = outcome.Category, Icon = outcome.Icon, StatusText = outcome.StatusText,
                            Elapsed = elapsed, StatusCode = proxyStream.StatusCode.Value, BytesOut = proxyStream.TotalBytesWritten
                        });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            var elapsed = DateTimeOffset.UtcNow - startTime;
            var errorType = ex.GetType().Name;
            // This heuristic only chooses the log wording. A cancelled stream token also raises
            // TaskCanceledException and is therefore logged as a timeout.
            var isTimeout = ex is TaskCanceledException || ex is TimeoutException ||
                           ex.Message.Contains("timeout") || ex.Message.Contains("Timeout");

            // Semantic classification.
            var cancelReason = ct.IsCancellationRequested
                ? Tunnel.ClientCore.Observability.CancellationReason.HostShutdown
                : Tunnel.ClientCore.Observability.CancellationReason.None;
            // The reason is HostShutdown only when the session token is cancelled; cancelling just
            // the stream token gives None.
            var outcome = Tunnel.ClientCore.Observability.RequestOutcomeClassifier.FromException(
                ex, _tunnelClientOptions.BackendHost, _tunnelClientOptions.BackendPort,
                _backendReadTimeout, cancelReason, Tunnel.ClientCore.Observability.ConsoleCapabilities.UseAsciiIcons);
            ConsoleHelper.WriteLine($"[CLIENT] {outcome.Icon} {methodPath ?? "request"} — {outcome.StatusText} " +
                $"({elapsed.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture)}s)");

            if (isTimeout)
            {
                ConsoleHelper.WriteLine($"[CLIENT] ⏱️  TIMEOUT! Stream={frame.StreamId}, Duration={elapsed.TotalSeconds:F1}s, Type={errorType}");
                ConsoleHelper.WriteLine($"[CLIENT] ⏱️  Exception: {ex.Message}");
            }
            else
            {
                ConsoleHelper.WriteLine($"[CLIENT CloseRequest] Error forwarding stream={frame.StreamId} after {elapsed.TotalMilliseconds:F0}ms: {errorType}: {ex.Message}");
            }

            // Semantic outcome event (error path).
            if (_tunnelClientOptions.Protocol == SessionProtocol.HttpProxy
                && _tunnelClientOptions.InspectLevel >= InspectLevel.Meta
                && _eventBus != null)
            {
                // rawRequest is null when ReadBuffer threw, and then methodPath is null too, so
                // Method and Path both become "?". If parsing fails, Path falls back to the logged
                // request line.
                var parsed = rawRequest is null ? null : HttpRequestMetadataParser.ParseRequest(rawRequest);
                _eventBus.Publish(new Tunnel.ClientCore.Events.HttpRequestOutcomeReported
                {
                    RequestId = frame.StreamId,
                    Method = parsed?.Method ?? "?",
                    Path = parsed?.Path ?? methodPath ?? "?",
                    Category = outcome.Category, Icon = outcome.Icon, StatusText = outcome.StatusText,
                    Elapsed = elapsed
                });
            }

            _metrics.RecordStreamFailed(ex.Message);

            var errorFrame = TunnelFrameFactory.CreateErrorFrame(sessionId, frame.StreamId, StreamErrorCode.UpstreamFailed, $"Failed to forward request: {ex.Message}");

            // Failures while sending the error frame are swallowed, so the handler does not throw
            // a second exception after already failing.
            try
            {
                await connectionPool.SendFrameAsync(frame.StreamId, errorFrame, ct);
            }
            catch { }
        }
        finally
        {
            // Runs on the success, error and circuit-breaker paths alike. TryRemove lets only one
            // remover release the limit slot and dispose the stream's buffer, semaphores,
            // controller and token source.
            if (activeStreams.TryRemove(frame.StreamId, out var s))
            {
                _limitEnforcer.RecordStreamClosed(frame.StreamId);

                s.DisposeBuffer();
                s.DataAvailableSemaphore?.Dispose();
                s.BackpressureSemaphore?.Dispose();
                s.SendController?.Dispose();
                s.CancellationTokenSource?.Dispose();
            }
        }
    }

    /// <summary>
    /// Handles an open-stream frame: sets up a TCP stream, or an HTTP/WebSocket stream to the backend.
    /// </summary>
    private async Task HandleOpenStreamFrameAsync(TunnelFrame frame, ConcurrentDictionary<Guid, StreamState> activeStreams, TcpStreamHandler? tcpStreamHandler, CancellationToken ct, IConnectionPool connectionPool, Guid sessionId)
    {
        // When parsing fails, metadata stays null, so the stream falls into the non-TCP branch and
        // is set up as a plain buffered stream.
        TunnelStreamMetadataDto? metadata = null;
        try
        {
            metadata = _proxyEntryPayloadReader.ReadStreamMetadata(frame.Payload);
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Metadata parse failed: {ex.Message}");
        }

        if (metadata?.Kind == StreamKind.TcpConnect)
        {
            ConsoleHelper.WriteLine($"[CLIENT] TCP OpenStream: stream={frame.StreamId}");
            if (tcpStreamHandler != null)
            {
                await tcpStreamHandler.HandleOpenStreamAsync(frame.StreamId, ct);
            }
            else
            {
                // A TCP open without a handler is only logged; no error frame goes back to the
                // peer.
                ConsoleHelper.WriteLine("[CLIENT] TCP stream rejected: tcpStreamHandler not initialized");
            }
        }
        else
        {
            // A denial stops stream creation only when enforcement is enabled and the violation
            // action is something other than LogWarning. For example, with enforcement off, or
            // with action LogWarning, the denial is logged and the stream is created anyway.
            var limitCheck = _limitEnforcer.CanCreateStream(frame.StreamId);
            if (!limitCheck.IsAllowed)
            {
                ConsoleHelper.WriteLine($"[CLIENT LIMIT] Stream creation denied: {limitCheck.Reason}");
                if (_limitEnforcer.Limits.EnableLimitEnforcement && _limitEnforcer.Limits.ViolationAction != LimitViolationAction.LogWarning)
                {
                    return;
                }
            }

            // This token source supplies the per-stream token that HandleCloseRequestFrameAsync
            // uses for forwarding, and it is disposed in that method's finally block.
            var stream = new StreamState(frame.StreamId)
            {
                State = StreamStateEnum.Open,
                CancellationTokenSource = new CancellationTokenSource(),
                Metadata = metadata
            };

            // Registration happens before the protocol check, which is why WebSocket streams also
            // appear in activeStreams.
            activeStreams[frame.StreamId] = stream;
            _metrics.RecordStreamCreated();

            // This is an exact, case-sensitive string comparison against "Ws".
            if (metadata?.Protocol == "Ws")
            {
                ConsoleHelper.WriteLine($"[CLIENT WS] WebSocket OpenStream detected: stream={frame.StreamId}");
                var wsContext = new WebSocketStreamContext(frame.StreamId, ct);
                try
                {
                    // WebSocket traffic bypasses the reverse proxy and uses a raw TCP connection
                    // to the configured backend host and port. The context enters
                    // _webSocketStreams only after the connect succeeds.
                    wsContext.BackendSocket = new TcpClient();
                    await wsContext.BackendSocket.ConnectAsync(_tunnelClientOptions.BackendHost, _tunnelClientOptions.BackendPort, ct);
                    wsContext.BackendStream = wsContext.BackendSocket.GetStream();

                    ConsoleHelper.WriteLine($"[CLIENT WS] Connected to backend {_tunnelClientOptions.BackendHost}:{_tunnelClientOptions.BackendPort}");
                    _webSocketStreams[frame.StreamId] = wsContext;
                }
                catch (Exception ex)
                {
                    ConsoleHelper.WriteLine($"[CLIENT WS] Failed to connect to backend: {ex.Message}");
                    // On failure the context is disposed, the failure is counted and the stream is
                    // cleaned up before the StreamError frame is built.
                    wsContext.Dispose();
                    _metrics.RecordStreamFailed(null);
                    CleanupStream(frame.StreamId);

                    var errorFrame = new TunnelFrame
                    {
                        Type = TunnelFrameType.StreamError,
                        SessionId = sessionId,
                        StreamId = frame.StreamId,
                        Payload = Encoding.UTF8.GetBytes($"Backend connection failed: {ex.Message}"),
                        Metadata = _correlation.GetFrameMetadata(frame.StreamId)
                    };
                    // This send is not wrapped in a try, so an error here propagates out of the
                    // handler.
                    await connectionPool.SendFrameAsync(frame.StreamId, errorFrame, ct);
                }
            }
        }
    }
}
