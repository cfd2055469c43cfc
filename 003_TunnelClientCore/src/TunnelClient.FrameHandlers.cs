/*
 * Applies control-plane startup state, answers pushed control commands and dispatches incoming
 * tunnel frames to per-stream handlers. Stream frames go to one of three owners: raw TCP streams
 * to the TcpStreamHandler, WebSocket streams to the shared _webSocketStreams table, and plain HTTP
 * streams to the activeStreams table. HTTP requests are queued to a fixed pool of backend workers
 * reading one channel. Every open, close, cancel and error path updates the limit enforcer and
 * metrics, so a stream's slot is released exactly when one of the tables gives it up. GOAWAY and
 * negotiation refusals become typed exceptions, and rejection details become console guidance.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using DeviceId;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;
using Polly;
using Polly.Retry;
using Tunnel.ClientCore;
using Tunnel.ClientCore.Access;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Exceptions;
using Tunnel.ClientCore.Handshake;
using Tunnel.ClientCore.Infrastructure;
using Tunnel.ClientCore.Lifecycle;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Monitoring;
using Tunnel.ClientCore.StateMachine;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Telemetry;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.WebSocket;
using Tunnel.ClientCore.Wire;
using Tunnel2.Contracts.Access;
using Tunnel2.ProxyEntry.Client;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.Protocol.Mux;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads;
using ControlEnvelope = Tunnel2.TunnelServer.Infrastructure.Contracts.Controls.ControlEnvelope;
using GoAwayPayload = Tunnel2.TunnelServer.Infrastructure.Contracts.Payloads.GoAwayPayload;
using WebSocketProxy = Tunnel.ClientCore.WebSocket.WebSocketProxy;

namespace Tunnel.ClientCore;

public sealed partial class TunnelClient : IDisposable
{
    /// <summary>
    /// The desired state the daemon applies at startup, per the control plane.
    /// Missing or conflicting entries for the tunnel are unreadable.
    /// </summary>
    internal static StartupIntent ReadStartupIntent(
        IReadOnlyList<DesiredTunnelState>? desiredTunnelStates, Guid tunnelId)
    {
        // A null list or an empty tunnel id cannot match any entry, so no state can be read.
        if (desiredTunnelStates is null || tunnelId == Guid.Empty)
            return StartupIntent.Unreadable;

        // Holds the first desired state seen for this tunnel. If it is still null after the loop,
        // no entry matched and the switch below yields Unreadable.
        string? desired = null;
        foreach (DesiredTunnelState state in desiredTunnelStates)
        {
            // Null entries and entries for other tunnels are skipped rather than treated as
            // errors.
            if (state is null || state.TunnelId != tunnelId)
                continue;
            // Duplicate entries are allowed only when they agree. For example, "running" twice
            // gives Running, but "running" then "stopped" returns Unreadable at once.
            if (desired is not null && !string.Equals(desired, state.DesiredState, StringComparison.Ordinal))
                return StartupIntent.Unreadable;
            desired = state.DesiredState;
        }

        // The match is exact and case-sensitive, so a value such as "Running" or "paused" falls
        // through to Unreadable.
        return desired switch
        {
            "stopped" => StartupIntent.Stopped,
            "running" => StartupIntent.Running,
            _ => StartupIntent.Unreadable
        };
    }

    /// <summary>
    /// The daemon's budget for dispatching a pushed control command: the gap between now and its
    /// deadline (the ceiling when no deadline is set), clamped to a floor and a ceiling.
    /// </summary>
    private static TimeSpan ControlDispatchBudget(ControlEnvelope envelope)
    {
        // A default DeadlineUtc means no deadline was set, so the full ceiling applies.
        if (envelope.DeadlineUtc == default)
        {
            return MaxControlDispatchBudget;
        }

        // The remaining time can be negative. For example, a deadline two seconds in the past
        // gives -2s, which the next check raises to the floor.
        var remaining = envelope.DeadlineUtc - DateTimeOffset.UtcNow;
        if (remaining < MinControlDispatchBudget)
        {
            return MinControlDispatchBudget;
        }

        // Values between the floor and the ceiling pass through unchanged.
        return remaining > MaxControlDispatchBudget ? MaxControlDispatchBudget : remaining;
    }

    /// <summary>
    /// Answers an applied control command: an <c>ack</c> and a <c>status-report</c>.
    /// </summary>
    private async Task AnswerControlAsync(IConnectionPool? connectionPool, Guid sessionId,
        ControlEnvelope command, ControlDispatchOutcome outcome)
    {
        // Without a pool there is no channel for answers, so the command goes unanswered.
        if (connectionPool is null) return;
        // The ack is always sent first, then the status report. Both answers reuse the command's
        // identifiers and deadline, so the peer can correlate them.
        foreach (var op in new[] { "ack", "status-report" })
        {
            // Only IssuedAtUtc is fresh. DesiredState, Reason and Result come from the dispatch
            // outcome, not from the command.
            var answer = new ControlEnvelope
            {
                V = 1,
                Op = op,
                CommandId = command.CommandId,
                IntentVersion = command.IntentVersion,
                LicenseId = command.LicenseId,
                TunnelId = command.TunnelId,
                DesiredState = outcome.State,
                IssuedBy = command.IssuedBy,
                IssuedAtUtc = DateTimeOffset.UtcNow,
                DeadlineUtc = command.DeadlineUtc,
                Reason = outcome.Reason,
                Result = outcome.Result
            };
            TunnelFrame frame = TunnelFrameFactory.CreateTunnelControlFrame(sessionId, answer);
            try
            {
                // CancellationToken.None lets an answer go out however the dispatch ended.
                await connectionPool.SendFrameAsync(frame.StreamId, frame, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // A failed send is logged, and the loop still tries the next answer, so a lost ack
                // does not also drop the status report.
                ConsoleHelper.WriteLine(
                    $"[CLIENT CONTROL] Could not send '{op}' for command {command.CommandId}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Removes a stream from the WebSocket and active stream tables without sending CLOSE (peer already gone).
    /// Returns whether anything was removed.
    /// </summary>
    internal bool CleanupStream(Guid streamId)
    {
        var removed = false;

        // A stream id may sit in both tables, so both removals are tried and the result reports
        // whether either one held it.
        if (_webSocketStreams.TryRemove(streamId, out WebSocketStreamContext? wsContext))
        {
            removed = true;
            wsContext.Dispose();
        }

        if (_activeStreams is not null && _activeStreams.TryRemove(streamId, out StreamState? state))
        {
            removed = true;
            // Closed is set and the token is cancelled before the semaphores and controller are
            // disposed, so code waiting on them sees cancellation rather than a disposed object.
            // The token source is disposed last.
            state.State = StreamStateEnum.Closed;
            state.CancellationTokenSource?.Cancel();
            state.DisposeBuffer();
            state.DataAvailableSemaphore?.Dispose();
            state.BackpressureSemaphore?.Dispose();
            state.SendController?.Dispose();
            state.CancellationTokenSource?.Dispose();
        }

        if (removed)
        {
            // The limit enforcer is told only once per actual removal. A repeated cleanup returns
            // false and leaves the stream counts as they are.
            _limitEnforcer.RecordStreamClosed(streamId);
        }

        return removed;
    }

    /// <summary>
    /// Error frame handler: parses the peer's StreamError payload, then cleans up the stream.
    /// </summary>
    private Task HandleErrorFrameAsync(TunnelFrame frame, ConcurrentDictionary<Guid, StreamState> activeStreams)
    {
        try
        {
            // The payload is parsed only for logging. A parse failure is logged and the stream is
            // still cleaned up below.
            StreamErrorPayload streamError = _tunnelServerPayloadReader.ReadStreamError(frame.Payload);
            ConsoleHelper.WriteLine($"[CLIENT] ErrorStream: {streamError.ErrorCode} - {streamError.ErrorMessage} (stream={frame.StreamId})");
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Failed to parse ErrorStream payload: {ex.Message}");
        }

        // No CLOSE is sent back, because the peer reported the error.
        CleanupStream(frame.StreamId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancel frame handler: peer abandoned the stream — release our resources too.
    /// </summary>
    private Task HandleCancelFrameAsync(TunnelFrame frame, ConcurrentDictionary<Guid, StreamState> activeStreams)
    {
        ConsoleHelper.WriteLine($"[CLIENT] CancelStream received for stream={frame.StreamId}");
        // The cancelled metric counts only streams that were actually removed, so a duplicate or
        // late cancel adds nothing.
        if (CleanupStream(frame.StreamId))
        {
            _metrics.RecordStreamCancelled();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Turns a handshake GOAWAY into a typed refusal rather than just quoting its payload.
    /// </summary>
    internal void ThrowIfHandshakeRejected(TunnelFrame response)
    {
        // Anything other than GoAway counts as an accepted handshake, and the method returns
        // without throwing.
        if (response.Type != TunnelFrameType.GoAway)
        {
            return;
        }

        // From here on the method always throws, and the checks run in a fixed order. The account
        // SSH posture comes first, then a preempted held tunnel, and every other code is handed to
        // the permanent-refusal mapping.
        GoAwayPayload goAway = _tunnelServerPayloadReader.ReadGoAway(response.Payload);
        ConfigurationException? accountSignPosture =
            AccountPrivateSshHost.HandshakeRefusal(_tunnelClientOptions.AccountPrivateSsh is not null, goAway);
        if (accountSignPosture is not null)
        {
            throw accountSignPosture;
        }

        // A preempted held tunnel is handed to HeldTunnelRetry, which builds its exception from
        // the effective tunnel id rather than from the GoAway text.
        if (goAway.ErrorCode == StreamErrorCode.HeldTunnelPreempted)
        {
            throw HeldTunnelRetry.OnRefused(EffectiveTunnelId);
        }

        // PermanentRefusals.ForGoAway builds the exception. It gets both the raw debug data and a
        // formatted message for display.
        throw PermanentRefusals.ForGoAway(goAway.ErrorCode, goAway.DebugData,
            RejectionMessageFormatter.FormatGoAwayRejection(goAway.DebugData, goAway.ErrorCode.ToString()));
    }

    /// <summary>
    /// A negotiation frame refusing for a permanent reason is treated like a GoAway carrying
    /// that reason.
    /// </summary>
    private static void ThrowIfPermanentV2Refusal(SessionNegotiationResponseV2 response, string prefix)
    {
        // Only discovery errors that PermanentRefusals classes as permanent throw. The pattern
        // match yields a pair of refusal kind and message, and any other error code returns
        // normally.
        if (PermanentRefusals.FromDiscoveryError(response.DiscoveryErrorCode) is { } permanent)
        {
            // The caller's prefix is put in front of the server message, and a missing message
            // becomes "Unknown error".
            throw new LicenceRefusedException(permanent.Item1, permanent.Item2,
                prefix + (response.DiscoveryErrorMessage ?? "Unknown error"));
        }
    }

    /// <summary>
    /// GOAWAY handler: the peer is ending the session. Raises a typed exception
    /// (ServerException signals the reconnection loop to retry).
    /// </summary>
    internal Task HandleGoAwayFrameAsync(TunnelFrame frame)
    {
        // The method is not async, so the exceptions below are thrown straight to the caller
        // rather than stored in the returned Task. It never completes normally.
        try
        {
            GoAwayPayload goAway = _tunnelServerPayloadReader.ReadGoAway(frame.Payload);
            // A missing debug text is replaced, so every message below has readable text.
            string debugData = goAway.DebugData ?? "Server requested disconnect";

            ConsoleHelper.WriteLine($"[CLIENT] GoAway received: {goAway.ErrorCode} - {debugData} (lastStream={goAway.LastStreamId})", ConsoleColor.Yellow);

            // Retryability is decided before the stale-session handling, but it is acted on only
            // after the cached id has been cleared.
            bool isNonRetryable = GoAwayClassifier.IsNonRetryable(goAway.ErrorCode, goAway.DebugData);

            // A stale-session GOAWAY drops the cached tunnel id: the next handshake must
            // re-establish rather than reconnect to the session the server just refused.
            if (StaleSessionErrorCodes.IsStaleSession((int)goAway.ErrorCode))
            {
                // The id is cleared even when a permanent refusal follows, so any later attempt
                // starts with a fresh handshake.
                _tunnelId = null;
                // A refused transition is logged but does not stop processing. The exception below
                // is still thrown.
                if (_stateMachine is not null &&
                    !_stateMachine.TransitionTo(TunnelState.Reconnecting, "GoAway: session stale, fresh handshake"))
                {
                    ConsoleHelper.WriteLine(
                        $"[CLIENT] GoAway stale-session: could not leave {_stateMachine.CurrentState} for Reconnecting",
                        ConsoleColor.Yellow);
                }
            }

            // Non-retryable is expected to mean that PermanentRefusals.FromGoAway returns a value.
            // The null-forgiving Value depends on the classifier and the mapping agreeing.
            if (isNonRetryable)
            {
                (LicenceRefusalKind refusalKind, string message) = PermanentRefusals.FromGoAway(goAway.ErrorCode, goAway.DebugData)!.Value;
                throw new LicenceRefusedException(refusalKind, message, "Server disconnected (permanent): " + debugData);
            }

            // The tunnel limit gets its own exception type, so the caller can tell it apart from a
            // generic temporary disconnect.
            if (goAway.ErrorCode == StreamErrorCode.TunnelLimitReached)
            {
                // Surface a typed exception for the reconnect loop.
                throw new TunnelLimitReachedException("Server disconnected (temporary): " + debugData);
            }

            // Every other code becomes a ServerException, which the summary describes as the
            // signal to retry.
            throw new ServerException("Server disconnected (temporary): " + debugData);
        }
        catch (TunnelException) { throw; }
        catch (Exception ex)
        {
            // TunnelException and its subtypes were rethrown unchanged above. Any other failure,
            // such as an unreadable payload, is wrapped here as a retryable ServerException.
            ConsoleHelper.WriteLine($"[CLIENT] Failed to parse GoAway payload: {ex.Message}");
            throw new ServerException($"Failed to parse GoAway: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// WINDOW_UPDATE handler: the peer granted more receive window for a stream (flow control).
    /// </summary>
    private void HandleWindowUpdateFrame(TunnelFrame frame, ConcurrentDictionary<Guid, StreamState> activeStreams)
    {
        try
        {
            // The payload is read with the serializer's default options.
            WindowUpdatePayload? update = JsonSerializer.Deserialize<WindowUpdatePayload>(frame.Payload);

            // Zero and negative increments are rejected, so the send window can only grow from
            // these frames.
            if (update == null || update.WindowSizeIncrement <= 0)
            {
                ConsoleHelper.WriteLine($"[CLIENT] Invalid WINDOW_UPDATE for stream {frame.StreamId}");
                return;
            }

            if (activeStreams.TryGetValue(frame.StreamId, out StreamState? state))
            {
                // Extra window is granted only to streams in activeStreams. An update for a TCP or
                // WebSocket stream takes the unknown-stream branch below.
                state.SendController.OnWindowUpdate(update.WindowSizeIncrement);
                ConsoleHelper.WriteLine($"[CLIENT] WINDOW_UPDATE: stream={frame.StreamId}, increment={update.WindowSizeIncrement}, " +
                                        $"newWindow={state.SendController.GetSendWindow()}");
            }
            else
            {
                ConsoleHelper.WriteLine($"[CLIENT] WINDOW_UPDATE for unknown stream {frame.StreamId}");
            }
        }
        catch (Exception ex)
        {
            // Every failure is logged and swallowed, so a malformed update never reaches the
            // caller.
            ConsoleHelper.WriteLine($"[CLIENT] Failed to handle WINDOW_UPDATE: {ex.Message}");
        }
    }

    /// <summary>
    /// OpenRequestStream handler: starts a backend HTTP/HTTPS/WebSocket request, or routes a raw
    /// TCP stream by delegating to TcpStreamHandler. A stream without an active HTTP entry
    /// may be routed to TcpStreamHandler; tracked streams stay here, where the Upgrade header
    /// distinguishes a genuine WebSocket.
    /// </summary>
    private async Task HandleOpenRequestStreamFrameAsync(
        TunnelFrame frame,
        IConnectionPool? connectionPool,
        ReverseProxyService? reverseProxy,
        ConcurrentDictionary<Guid, StreamState> activeStreams,
        Guid sessionId,
        TcpStreamHandler? tcpStreamHandler,
        CancellationToken ct)
    {
        // AckStream is sent before the payload is checked, so even an empty or unroutable open is
        // acknowledged.
        if (connectionPool is not null)
        {
            TunnelFrame response = new TunnelFrame
            {
                Type = TunnelFrameType.AckStream,
                StreamId = frame.StreamId,
                SessionId = sessionId
            };

            await connectionPool.SendFrameAsync(frame.StreamId, response, ct);
        }

        // An empty payload ends the open after the ack, and no stream is created.
        if (frame.Payload == null || frame.Payload.Length == 0)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Empty OpenRequestStream payload for stream {frame.StreamId}");
            return;
        }

        // At most 100 bytes are logged. For example, a 40-byte payload logs all 40 bytes, and a
        // 2,000-byte payload logs the first 100.
        ConsoleHelper.WriteLine($"[CLIENT] OpenRequestStream payload ({frame.Payload.Length} bytes, first 100): {ConsoleHelper.SafeConvertBytesToString(frame.Payload.AsSpan(0, Math.Min(100, frame.Payload?.Length ?? 0)).ToArray())}");

        // Routing to raw TCP or to the WebSocket bridge is tried only for ids not already in
        // activeStreams. A tracked stream always goes down the HTTP path.
        bool activeEntry = activeStreams.ContainsKey(frame.StreamId);

        // TryRoute decides from the payload alone. Once it accepts a stream, the stream is handed
        // over even if the backend connect fails, and it never reaches the HTTP path.
        if (!activeEntry && tcpStreamHandler?.TryRoute(frame.Payload) == true)
        {
            bool bridged = await tcpStreamHandler.HandleOpenStreamAsync(frame.StreamId, frame.Payload, ct);
            if (!bridged)
            {
                ConsoleHelper.WriteLine($"[CLIENT] TCP backend connect failed for stream {frame.StreamId}");
            }

            return;
        }

        // WebSocketBridge.TryOpen registers into the shared _webSocketStreams table, so later data
        // frames for this id take the WebSocket branch in the data handler.
        if (!activeEntry && tcpStreamHandler is not null && WebSocketBridge.TryOpen(frame.StreamId, frame.Payload,
                connectionPool, sessionId, tcpStreamHandler.Services, _webSocketStreams) is { } wsBridge)
        {
            await tcpStreamHandler.OpenBridgedAsync(wsBridge, frame.StreamId);
            return;
        }

        // An unreadable payload, or one with no HttpRequestBase64, is dropped without a log line.
        if (!_tunnelServerPayloadReader.TryReadPayload(frame.Payload, out RequestPayload? localPayload)
            || localPayload is not { HttpRequestBase64: string base64 })
        {
            return;
        }

        // The request arrives base64-encoded inside the payload. Invalid base64 makes
        // Convert.FromBase64String throw out of this method.
        byte[] httpReqBytes = Convert.FromBase64String(base64);
        string httpRequest = System.Text.Encoding.UTF8.GetString(httpReqBytes);

        // A request that matches a WebSocket already open to the backend is forwarded over that
        // connection instead of opening a new one.
        WebSocketProxy? wsProxy = ReverseProxyRequestFormatter.TryGetExistingWebSocket(httpRequest);
        if (wsProxy is not null)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Reusing existing WebSocket connection: {wsProxy.BackendHost}, stream {frame.StreamId}");
            await WebSocketBridge.ForwardToBackendAsync(wsProxy, ReverseProxyHttpRequest.Parse(httpRequest)!, frame.StreamId, connectionPool, sessionId, _webSocketStreams, ct);
            return;
        }

        ParsedHttpRequest? req = ReverseProxyHttpRequest.Parse(httpRequest);
        if (req == null)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Unable to parse HTTP request on stream {frame.StreamId}");
            return;
        }

        // An upgrade is relayed only when Sec-WebSocket-Key is present. Without the key, the
        // request is handled as ordinary HTTP below.
        if (req.IsWebSocketUpgrade && req.Headers.ContainsKey("Sec-WebSocket-Key"))
        {
            // Missing upgrade headers are filled in before relaying. For example, a request parsed
            // with host localhost and port 3000 gets "Host: localhost:3000".
            if (!req.Headers.ContainsKey("Connection"))
                req.Headers["Connection"] = "Upgrade";
            if (!req.Headers.ContainsKey("Upgrade"))
                req.Headers["Upgrade"] = "websocket";
            if (!req.Headers.ContainsKey("Host"))
                req.Headers["Host"] = $"{req.Host}:{req.Port}";

            ConsoleHelper.WriteLine($"[CLIENT] WebSocket upgrade on stream {frame.StreamId}, delegating to WebSocketBridge");
            // The upgrade goes to this tunnel's backend, not to the public host the request names.
            (req.Host, req.Port) = (_tunnelClientOptions.BackendHost, _tunnelClientOptions.BackendPort);
            await WebSocketBridge.RelayUpgradeAsync(req, frame.StreamId, connectionPool, sessionId, _webSocketStreams, ct);
            return;
        }

        // The stream limit is checked only for plain HTTP requests, after all TCP and WebSocket
        // routing has been tried.
        Limits.LimitCheckResult limitResult = _limitEnforcer.CanCreateStream(frame.StreamId);
        if (!limitResult.IsAllowed)
        {
            ConsoleHelper.WriteLine($"[CLIENT LIMIT] Stream creation denied for stream {frame.StreamId}: {limitResult.Reason}");
            // A denied request is logged and dropped. Nothing is sent back beyond the ack that was
            // already sent.
            return;
        }

        ConsoleHelper.WriteLine($"[CLIENT] Received request for stream {frame.StreamId}: proxyType={localPayload?.ProxyType}");

        var connection = new ProxyConnectionInfo
        {
            SessionId = sessionId,
            StreamId = frame.StreamId,
            ConnectionPool = connectionPool
        };

        // The request runs on a backend worker instead of inline, so a slow backend does not hold
        // up frame dispatch. The call waits only until the task is queued.
        await EnqueueBackendTask(
            new BackendTask
            {
                StreamId = frame.StreamId,
                Priority = 1,
                EnqueuedAt = DateTime.UtcNow,
                ExecuteAsync = () => ServeHttpRequestAsync(frame.StreamId, httpReqBytes,
                    () => reverseProxy!.ProcessBackendRequestAsync(localPayload, connection, ct), ct)
            },
            ct);
    }

    /// <summary>
    /// DataRequestStream handler: feeds a stream's next chunk of bytes to its backend
    /// (raw TCP via TcpStreamHandler, or a local StreamState buffer; WebSocket frames stay inline).
    /// </summary>
    private async Task HandleDataRequestStreamFrameAsync(
        TunnelFrame frame,
        IConnectionPool? connectionPool,
        ConcurrentDictionary<Guid, StreamState> activeStreams,
        Guid sessionId,
        TcpStreamHandler? tcpStreamHandler,
        CancellationToken ct)
    {
        // WebSocket streams bypass the activeStreams/flow-control path
        if (_webSocketStreams.TryGetValue(frame.StreamId, out WebSocketStreamContext? wsContext))
        {
            // WebSocket data is handled before any table check, so it never touches flow control
            // or frame limits.
            await HandleWebSocketDataRequestAsync(wsContext, frame, connectionPool, sessionId, ct);
            return;
        }

        // Raw TCP streams are NOT in activeStreams (TcpStreamHandler manages its own stream table).
        // Delegate directly so TcpStreamHandler owns the stream lifecycle and buffering.
        if (!activeStreams.ContainsKey(frame.StreamId) && tcpStreamHandler is not null)
        {
            // Empty TCP data frames are ignored, but the method still returns, so they never
            // create a StreamState.
            if (frame.Payload.Length > 0)
            {
                await tcpStreamHandler.HandleDataRequestAsync(frame.StreamId, frame.Payload, ct);
            }
            return;
        }

        // Get existing stream or create new one if DataRequest comes before OPEN_REQUEST_STREAM
        if (!activeStreams.TryGetValue(frame.StreamId, out StreamState? state))
        {
            // Check limits before creating new stream
            Limits.LimitCheckResult streamLimitCheck = _limitEnforcer.CanCreateStream(frame.StreamId);
            if (!streamLimitCheck.IsAllowed)
            {
                // The RST is sent only when enforcement is on and the action is not LogOnly. In
                // every other case the stream is created anyway, despite the denial.
                ConsoleHelper.WriteLine($"[CLIENT LIMIT] Implicit stream creation denied: {streamLimitCheck.Reason}");

                // Send RST to notify server of violation
                if (_limitEnforcer.Limits.EnableLimitEnforcement && _limitEnforcer.Limits.ViolationAction != Limits.LimitViolationAction.LogOnly)
                {
                    var rstFrame = new TunnelFrame
                    {
                        Type = TunnelFrameType.ErrorStream,
                        SessionId = sessionId,
                        StreamId = frame.StreamId,
                        Payload = System.Text.Encoding.UTF8.GetBytes($"Limit exceeded: {streamLimitCheck.Reason}")
                    };
                    // The ErrorStream payload is plain UTF-8 text, not the structured error
                    // payload read by HandleErrorFrameAsync.
                    await connectionPool!.SendFrameAsync(frame.StreamId, rstFrame, ct);
                    return;
                }
            }

            // A stream created implicitly starts Open with its own token source, which
            // CleanupStream later cancels and disposes.
            state = new StreamState(frame.StreamId) { State = StreamStateEnum.Open, CancellationTokenSource = new CancellationTokenSource() };
            activeStreams[frame.StreamId] = state;
            _metrics.RecordStreamCreated();
        }

        // An empty data frame only ensures that the stream exists. It is not counted and sends no
        // window update.
        if (frame.Payload.Length > 0)
        {
            // Check limits before processing frame
            Limits.LimitCheckResult frameLimitCheck = _limitEnforcer.CanSendFrame(frame.StreamId, frame.Payload.Length);
            // When the frame exceeds its limit under an enforcing action, it is dropped without
            // being buffered or counted. With LogOnly it is still processed.
            if (!frameLimitCheck.IsAllowed)
            {
                ConsoleHelper.WriteLine($"[CLIENT LIMIT] Frame limit violation: {frameLimitCheck.Reason}");

                // Apply violation action
                if (_limitEnforcer.Limits.EnableLimitEnforcement && _limitEnforcer.Limits.ViolationAction != Limits.LimitViolationAction.LogOnly)
                {
                    if (_limitEnforcer.Limits.ViolationAction == Limits.LimitViolationAction.TerminateSession)
                    {
                        ConsoleHelper.WriteLine($"[CLIENT LIMIT] Terminating session due to limit violation");
                        // The session ends as on a reconnect request: the frame queue is closed
                        // and the connection task faulted. The frame itself is dropped below.
                        _frameQueue.Writer.TryComplete();
                        _connectionFailedTcs?.TrySetException(new IOException($"Session terminated: {frameLimitCheck.Reason}"));
                        ct.ThrowIfCancellationRequested();
                    }

                    return;
                }
            }

            // Check FlowController before writing to buffer
            if (!state.FlowController.CanReceive(frame.Payload.Length))
            {
                ConsoleHelper.WriteLine($"[CLIENT] Flow control violation: stream={frame.StreamId}, " +
                    $"frameSize={frame.Payload.Length}, window={state.FlowController.GetReceiveWindow()}");
                return; // Skip FRAME - flow control violation
            }

            // Update FlowController BEFORE writing (state is still valid)
            state.FlowController.OnDataReceived(frame.Payload.Length);

            // Record frame size for monitoring
            _limitEnforcer.RecordFrameSent(frame.StreamId, frame.Payload.Length);
            _metrics.RecordFrameReceived(frame.Payload.Length);

            // Activity is updated after the write, so the stream's activity time marks data that
            // has actually been buffered.
            state.WriteToBuffer(frame.Payload);
            state.UpdateActivity();

            // Send a window update as the consumer drains received bytes.
            int consumed = state.FlowController.OnDataConsumed(frame.Payload.Length);
            if (consumed > 0)
            {
                await SendWindowUpdateAsync(
                    connectionPool, sessionId, frame.StreamId, consumed, ct);
            }
        }
    }

    /// <summary>
    /// CloseRequestStream handler: the remote peer closed their half (rHTTPS/TCP).
    /// Either disposes the forward TCP stream, or drains the buffer, signals the backend
    /// that the client-side stream is done, and removes it from active streams.
    /// </summary>
    internal async Task HandleCloseRequestStreamFrameAsync(
        TunnelFrame frame,
        IConnectionPool? connectionPool,
        ReverseProxyService reverseProxy,
        ConcurrentDictionary<Guid, StreamState> activeStreams,
        Guid sessionId,
        TcpStreamHandler? tcpStreamHandler,
        CancellationToken ct)
    {
        // Slot ownership is read before any handler can release it. The closed metric is then
        // recorded only for streams that held a slot, so a duplicate CLOSE is not counted twice.
        var hadSlot = _limitEnforcer.HasStreamSlot(frame.StreamId);

        // Raw TCP forward stream: peer finished — release our backend connection
        if (tcpStreamHandler is not null && tcpStreamHandler.HandleCloseNotification(frame.StreamId))
        {
            if (hadSlot) _metrics.RecordStreamClosed();
            return;
        }

        if (_webSocketStreams.TryRemove(frame.StreamId, out WebSocketStreamContext? wsContext))
        {
            if (hadSlot) _metrics.RecordStreamClosed();
            _limitEnforcer.RecordStreamClosed(frame.StreamId);
            wsContext.Dispose();
            ConsoleHelper.WriteLine($"[CLIENT] WebSocket client closed for stream {frame.StreamId}");
            return;
        }

        if (activeStreams.TryRemove(frame.StreamId, out StreamState? state))
        {
            if (hadSlot) _metrics.RecordStreamClosed();
            _limitEnforcer.RecordStreamClosed(frame.StreamId);
            ConsoleHelper.WriteLine($"[CLIENT] Client initiated close on stream {frame.StreamId}, draining and cleaning up");
            // Closing marks the stream as shutting down while buffered data is still drained to
            // the backend.
            state.State = StreamStateEnum.Closing;

            if (connectionPool is not null)
            {
                // The close is sent on only when the drain reports that processing should
                // continue.
                var shouldContinue = await CloseInitiationImpl.DrainStreamBufferAsync(connectionPool, sessionId, frame.StreamId, state, reverseProxy, ct);
                if (shouldContinue)
                {
                    await BackendDrainService.SendCloseToClientAsync(connectionPool, sessionId, frame.StreamId, ct);
                }
            }

            if (!state.ResponseCompleted)
            {
                // An empty body completes any unfinished response, so nothing waiting on the
                // response stays blocked.
                state.CompleteResponse(Array.Empty<byte>());
            }

            // The consumer is woken and then awaited, so it has exited before its buffer and
            // semaphores are disposed below.
            state.DataReceived?.Invoke();
            try { await state.ConsumerExitedTask; }
            catch { /* buffer write loop may fault from DisposeBuffer; ignore */ }

            state.State = StreamStateEnum.Closed;
            state.DisposeBuffer();
            state.DataAvailableSemaphore?.Dispose();
            state.CancellationTokenSource?.Dispose();
            state.BackpressureSemaphore?.Dispose();
            state.SendController?.Dispose();
        }
        else
        {
            // A CLOSE for an id that no table holds is only logged. Nothing is sent back.
            ConsoleHelper.WriteLine($"[CLIENT] Received CLOSE for unknown stream {frame.StreamId}");
            // A plain HTTP request holds its slot in no table: its end frees the slot.
            if (hadSlot) _limitEnforcer.RecordStreamClosed(frame.StreamId);
        }
    }

    /// <summary>
    /// Builds a JSON WINDOW_UPDATE frame and sends it on the stream's own id. Failures are logged
    /// and swallowed, so the data path that asked for the update continues.
    /// </summary>
    private async Task SendWindowUpdateAsync(IConnectionPool? connectionPool, Guid sessionId, Guid streamId, int increment, CancellationToken ct)
    {
        try
        {
            var update = new WindowUpdatePayload { WindowSizeIncrement = increment };
            // The increment is serialized with JsonOptions.Default. The read side in
            // HandleWindowUpdateFrame uses the serializer's default options.
            byte[] windowUpdatePayload = JsonSerializer.SerializeToUtf8Bytes(update, JsonOptions.Default);

            var updateFrame = new TunnelFrame
            {
                Type = TunnelFrameType.WindowUpdate,
                SessionId = sessionId,
                StreamId = streamId,
                Payload = windowUpdatePayload
            };

            await connectionPool!.SendFrameAsync(streamId, updateFrame, ct);

            ConsoleHelper.WriteLine($"[CLIENT] Sent WINDOW_UPDATE: stream={streamId}, increment={increment}");
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Failed to send WINDOW_UPDATE for stream={streamId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Determines if an IOException resulted from a closed or reset connection.
    /// </summary>
    private static bool IsConnectionClosed(IOException ex)
    {
        // True only when the inner exception is a SocketException with one of these five codes.
        // Any other IOException, including one with no inner exception, returns false.
        return ex.InnerException is SocketException socketEx &&
               (socketEx.SocketErrorCode == SocketError.ConnectionReset ||
                socketEx.SocketErrorCode == SocketError.ConnectionAborted ||
                socketEx.SocketErrorCode == SocketError.NotConnected ||
                socketEx.SocketErrorCode == SocketError.Shutdown ||
                socketEx.SocketErrorCode == SocketError.NetworkReset);
    }

    /// <summary>
    /// Starts the backend workers that process requests from the queue.
    /// </summary>
    internal void StartBackendWorkers(CancellationToken ct)
    {
        // The worker count fixes how many backend requests run at once. Every worker reads the
        // same queue.
        _backendWorkers = new Task[_maxConcurrentBackendRequests];
        for (int i = 0; i < _maxConcurrentBackendRequests; i++)
        {
            // The loop index is copied to a local, so each lambda captures its own worker number
            // rather than the shared loop variable.
            int workerId = i;
            // Passing ct to Task.Run means that if the token is already cancelled, the worker
            // never starts.
            _backendWorkers[i] = Task.Run(() => BackendWorkerAsync(workerId, ct), ct);
        }
        ConsoleHelper.WriteLine($"[CLIENT] Started {_maxConcurrentBackendRequests} backend workers");
    }

    /// <summary>
    /// Queues a backend request for the workers; waits only while the queue is full.
    /// </summary>
    private ValueTask EnqueueBackendTask(BackendTask task, CancellationToken ct)
        => _backendQueue.Writer.WriteAsync(task, ct);

    /// <summary>
    /// Backend worker that processes requests from the queue.
    /// </summary>
    private async Task BackendWorkerAsync(int workerId, CancellationToken ct)
    {
        try
        {
            // Each queued task is taken by exactly one worker. The loop ends when the channel
            // completes or ct is cancelled.
            await foreach (var task in _backendQueue.Reader.ReadAllAsync(ct))
            {
                try
                {
                    // Per-task failures are logged and the worker moves on to the next task, so
                    // one bad request does not shrink the pool.
                    await task.ExecuteAsync();
                }
                catch (Exception ex)
                {
                    ConsoleHelper.WriteLine($"[WORKER-{workerId}] Error executing task: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when cancellation is requested
        }
    }

    /// <summary>
    /// Runs a minimal local HTTP endpoint on the configured analyzer port,
    /// echoing request bodies to the local console for manual inspection.
    /// </summary>
    private async Task StartLocalAnalyzerAsync(CancellationToken ct)
    {
        ConsoleHelper.WriteLine($"[CLIENT] Starting local HTTP analyzer on :{_tunnelClientOptions.LocalAnalyzerPort}...");

        // The analyzer is a separate web application with only two routes, bound to localhost on
        // the configured port.
        WebApplication app = WebApplication.CreateBuilder().Build();

        app.MapPost("/echo", async (HttpContext ctx) =>
        {
            using StreamReader reader = new(ctx.Request.Body);
            // The token bounds only the body read here. Stopping the app itself is left to
            // RunAsync.
            string body = await reader.ReadToEndAsync(ct);
            ConsoleHelper.WriteLine($"[LOCAL HTTP] Echo: {body}");
            return Results.Ok($"Echoed: {body}");
        });

        app.MapGet("/status", () => "OK");

        // The returned task completes only when the web application shuts down, which the
        // token asks for; the host is then stopped and disposed, freeing the port.
        app.Urls.Add($"http://localhost:{_tunnelClientOptions.LocalAnalyzerPort}");
        await app.RunAsync(ct);
    }

    /// <summary>
    /// Display comprehensive V2 error details including all rejected licenses with reasons.
    /// This helps users understand exactly why their connection was rejected.
    /// </summary>
    private void DisplayV2Error(SessionNegotiationResponseV2 response)
    {
        // The output order is banner, primary error, each rejected licence, then a suggestion, and
        // finally an event on the bus.
        ConsoleHelper.WriteLine("\n╔════════════════════════════════════════════════════════╗", ConsoleColor.Red);
        ConsoleHelper.WriteLine("║            CONNECTION REJECTED BY SERVER               ║", ConsoleColor.Red);
        ConsoleHelper.WriteLine("╚════════════════════════════════════════════════════════╝\n", ConsoleColor.Red);

        // Display primary error information
        ConsoleHelper.WriteLine($"Error: {response.DiscoveryErrorMessage ?? "Unknown error"}");
        ConsoleHelper.WriteLine($"Error Code: {response.DiscoveryErrorCode}\n");

        // Display rejected licenses details
        if (response.RejectedLicenses is not null && response.RejectedLicenses.Count > 0)
        {
            ConsoleHelper.WriteLine($"Rejected Licenses:");
            ConsoleHelper.WriteLine($"─────────────────────────────────────────────────────────");

            foreach (RejectedLicense rejected in response.RejectedLicenses)
            {
                // Mask license key for security (show first 4 and last 4 chars)
                var maskedKey = rejected.LicenseKey.Length > 8
                    ? rejected.LicenseKey[..4] + "***" + rejected.LicenseKey[^4..]
                    : "***";

                ConsoleHelper.WriteLine($"\n  License: {maskedKey}", ConsoleColor.Yellow);
                ConsoleHelper.WriteLine($"    Tier: {rejected.Tier}");
                ConsoleHelper.WriteLine($"    Endpoint: {rejected.Endpoint}");
                ConsoleHelper.WriteLine($"    Reason: {GetRejectionReasonSymbol(rejected.Reason)} {rejected.Reason}");
                ConsoleHelper.WriteLine($"    Details: {rejected.ReasonMessage}");

                // Display specific suggestions based on rejection reason
                string? hint = GetRejectionReasonHint(rejected.Reason);
                // A reason with no hint gets no HINT line.
                if (!string.IsNullOrEmpty(hint))
                {
                    ConsoleHelper.WriteLine($"    [HINT] {hint}", ConsoleColor.Cyan);
                }
            }

            ConsoleHelper.WriteLine($"\n─────────────────────────────────────────────────────────");
        }

        // Display suggestions to user
        ConsoleHelper.WriteLine("\n[SUGGESTIONS] What you can do:");
        // GetErrorSuggestion always returns text, including for a null code, so this check never
        // skips the suggestion.
        string suggestion = GetErrorSuggestion(response.DiscoveryErrorCode);
        if (!string.IsNullOrEmpty(suggestion))
        {
            ConsoleHelper.WriteLine($"   {suggestion}", ConsoleColor.Green);
        }

        ConsoleHelper.WriteLine("\n");

        // Publish error event for subscribers
        _eventBus?.Publish(new LogMessageReceived
        {
            Level = "ERROR",
            Message = $"[V2 ERROR] {response.DiscoveryErrorCode}: {response.DiscoveryErrorMessage}"
        });
    }

    /// <summary>
    /// Maps a rejection reason to the bracketed tag printed before the reason name. Unlisted
    /// reasons get the generic error tag.
    /// </summary>
    private static string GetRejectionReasonSymbol(Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason reason)
    {
        return reason switch
        {
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason.LicenseExpired => "[EXPIRED]",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason.LicenseInactive => "[INACTIVE]",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason.TierNotSupported => "[NOT_SUPPORTED]",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason.EndpointBusy => "[BUSY]",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason.NoPortAssigned => "[NO_PORT]",
            _ => "[ERROR]"
        };
    }

    /// <summary>
    /// Returns the follow-up advice printed under a rejected licence, or null for reasons without
    /// specific advice, which suppresses the HINT line.
    /// </summary>
    private static string? GetRejectionReasonHint(Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason reason)
    {
        return reason switch
        {
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason.LicenseExpired =>
                "Renew your subscription at https://portal.example/dashboard",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason.LicenseInactive =>
                "Enable this license at https://portal.example/dashboard or contact support",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason.TierNotSupported =>
                "Upgrade to Personal or higher tier for TCP tunnels at https://portal.example/upgrade",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason.EndpointBusy =>
                "Use --force flag to replace existing tunnel or stop running client",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.LicenseUnavailabilityReason.NoPortAssigned =>
                "TCP tunnels require a reserved port. Contact support@portal.example for port assignment",
            _ => null
        };
    }

    /// <summary>
    /// Maps the discovery error code to a single suggestion line. Both null and unlisted codes
    /// reach the discard arm, so a generic troubleshooting pointer is always returned.
    /// </summary>
    private static string GetErrorSuggestion(Tunnel2.TunnelServer.Infrastructure.Contracts.V2.DiscoveryErrorCode? errorCode)
    {
        return errorCode switch
        {
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.DiscoveryErrorCode.NoLicenseKey =>
                "Register a license key using: zenlezo register <YOUR_LICENSE_KEY>",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.DiscoveryErrorCode.InvalidOrExpired =>
                "Renew your subscription at https://portal.example/dashboard",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.DiscoveryErrorCode.LicenseNotActive =>
                "Check your dashboard at https://portal.example/dashboard or contact support@portal.example",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.DiscoveryErrorCode.TierNotSupported =>
                "Upgrade to Personal tier or higher at https://portal.example/upgrade for TCP tunnels",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.DiscoveryErrorCode.EndpointCollision =>
                "Stop existing tunnels or use --force flag to replace them",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.DiscoveryErrorCode.NotProvisioned =>
                "Complete payment at https://portal.example/dashboard",
            Tunnel2.TunnelServer.Infrastructure.Contracts.V2.DiscoveryErrorCode.ServerError =>
                "Server encountered an error. Check server logs or contact support@portal.example",
            _ => "Visit https://portal.example/docs for troubleshooting"
        };
    }

    /// <summary>
    /// Generate a hardware thumbprint for capacity management.
    /// </summary>
    private static string GetHardwareThumbprint()
    {
        // Delegates entirely to HardwareThumbprintProvider and adds nothing of its own.
        return HardwareThumbprintProvider.GetThumbprint();
    }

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

        if (_reconnectAttempts >= MaxReconnectAttempts)
        {
            ConsoleHelper.WriteLine(
                $"[HEALTH] ⛔ Max reconnect attempts ({MaxReconnectAttempts}) exceeded. Manual intervention required.", ConsoleColor.Red);
            return false;
        }

        // Check if minimum time has passed since last attempt
        if (_reconnectAttempts > 0 && timeSinceLastReconnect.TotalSeconds < ReconnectCooldownSeconds)
        {
            return false; // Still in backoff period
        }

        return true;
    }
}
