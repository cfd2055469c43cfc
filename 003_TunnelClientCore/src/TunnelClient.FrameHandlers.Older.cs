/*
 * Handles the control and data frames the tunnel connection delivers to the client, and sends the
 * replies they need. Error and cancel frames tear down per-stream state through CleanupStream,
 * which reports each closure to the limit enforcer. Data frames go to a WebSocket context, a plain
 * TCP handler, or a flow-controlled StreamState whose receive window triggers WindowUpdate
 * replies. Incoming WindowUpdate frames widen a stream's send window. GoAway frames and handshake
 * responses become typed exceptions, and a fixed pool of workers drains the backend queue.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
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
    /// Computes the per-op CancellationToken budget the control dispatcher hands the handler.
    /// Budget is time left until the envelope's own deadline, clamped into
    /// [<see cref="MinControlDispatchBudget"/>, <see cref="MaxControlDispatchBudget"/>] — already-
    /// past deadlines still earn the minimum budget from "now" rather than zero.
    /// An envelope without a deadline gets the maximum budget.
    /// </summary>
    private static TimeSpan ControlDispatchBudget(ControlEnvelope envelope)
    {
        // A default DeadlineUtc is treated as "no deadline set", so the handler gets the longest
        // budget.
        if (envelope.DeadlineUtc == default)
        {
            return MaxControlDispatchBudget;
        }

        // This can be negative. If the deadline passed two seconds ago, remaining is about -2s,
        // the first check catches it, and the minimum budget is returned.
        var remaining = envelope.DeadlineUtc - DateTimeOffset.UtcNow;
        if (remaining < MinControlDispatchBudget)
        {
            return MinControlDispatchBudget;
        }

        // A deadline far in the future is capped, so one command cannot hold the dispatcher longer
        // than the maximum budget.
        if (remaining > MaxControlDispatchBudget)
        {
            return MaxControlDispatchBudget;
        }

        return remaining;
    }

    /// <summary>
    /// Sends an <c>ack</c> and a <c>status-report</c> envelope for a control command's outcome.
    /// Strictly best-effort: a transport failure is logged and never propagated to the caller.
    /// </summary>
    private async Task AnswerControlAsync(IConnectionPool? connectionPool, Guid sessionId, ControlEnvelope command, ControlDispatchOutcome outcome)
    {
        // With no pool there is no way to reply, so the outcome is silently dropped.
        if (connectionPool == null)
        {
            return;
        }

        // Two envelopes go out in order, ack first and then status-report. Each copies the
        // command's CommandId, LicenseId and TunnelId so the receiver can match it to the command.
        // A failed ack does not stop the status-report, because the catch is inside the loop.
        foreach (var op in new[] { "ack", "status-report" })
        {
            var reply = new ControlEnvelope
            {
                V = 1, Op = op, CommandId = command.CommandId, LicenseId = command.LicenseId, TunnelId = command.TunnelId,
                DesiredState = outcome.State, IssuedBy = command.IssuedBy, IssuedAtUtc = DateTimeOffset.UtcNow,
                DeadlineUtc = command.DeadlineUtc, Reason = outcome.Reason, Result = outcome.Result,
            };
            // The factory picks the StreamId, and the send below routes on that id.
            var frame = TunnelFrameFactory.CreateTunnelControlFrame(sessionId, reply);
            try
            {
                // CancellationToken.None means no caller token can cut the send short. Only a
                // transport exception ends it, and the catch below only logs that exception.
                await connectionPool.SendFrameAsync(frame.StreamId, frame, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ConsoleHelper.WriteLine($"[CLIENT CONTROL] Could not send '{op}' for command {command.CommandId}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Removes a stream from both the WebSocket map and the framed-stream map. It returns true if
    /// either map held the id. A second call for the same id finds nothing and returns false, so
    /// callers can count a closure only once.
    /// </summary>
    internal bool CleanupStream(Guid streamId)
    {
        var removedAny = false;

        // Drop any pending WebSocket stream state for this stream; disposing the context
        // releases its resources.
        if (_webSocketStreams.TryRemove(streamId, out var wsCtx))
        {
            removedAny = true;
            wsCtx.Dispose();
        }

        // Framed streams live in _activeStreams; the map may be null, hence the guard.
        if (_activeStreams != null && _activeStreams.TryRemove(streamId, out var state))
        {
            removedAny = true;
            // Marks the state Closed and cancels its token before anything is disposed. Cancel on
            // a disposed CancellationTokenSource throws ObjectDisposedException, so the token
            // source is disposed last.
            state.State = StreamStateEnum.Closed;
            state.CancellationTokenSource?.Cancel();
            state.DisposeBuffer();
            state.DataAvailableSemaphore?.Dispose();
            state.BackpressureSemaphore?.Dispose();
            state.SendController?.Dispose();
            state.CancellationTokenSource?.Dispose();
        }

        if (removedAny)
        {
            // The closure is reported only when something was removed, so duplicate or unknown
            // stream ids never report a closure twice.
            _limitEnforcer.RecordStreamClosed(streamId);
        }

        return removedAny;
    }

    // === Control Frame Handlers ===
    private Task HandleErrorFrameAsync(TunnelFrame frame,
        ConcurrentDictionary<Guid, StreamState> activeStreams)
    {
        // A payload that fails to parse is only logged; the stream is still cleaned up below.
        try
        {
            var errorPayload = _tunnelServerPayloadReader.ReadStreamError(frame.Payload);
            ConsoleHelper.WriteLine(
                $"[CLIENT] ErrorStream: {errorPayload.ErrorCode} - {errorPayload.ErrorMessage} (stream={frame.StreamId})");
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Failed to parse ErrorStream payload: {ex.Message}");
        }

        // Cleanup runs whether or not the payload could be read, so a malformed error frame still
        // frees the stream.
        CleanupStream(frame.StreamId);
        return Task.CompletedTask;
    }

    private Task HandleCancelFrameAsync(TunnelFrame frame,
        ConcurrentDictionary<Guid, StreamState> activeStreams)
    {
        ConsoleHelper.WriteLine($"[CLIENT] CancelStream received for stream={frame.StreamId}");
        // The cancel metric counts only streams that were actually removed. A cancel for an
        // unknown or already-closed stream is logged but not counted.
        if (CleanupStream(frame.StreamId))
        {
            _metrics.RecordStreamCancelled();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Throws when the server answered the handshake with a GoAway; any other response is accepted.
    /// </summary>
    internal void ThrowIfHandshakeRejected(TunnelFrame response)
    {
        // Any response type other than GoAway counts as accepted; this method checks nothing else.
        if (response.Type != TunnelFrameType.GoAway)
        {
            return;
        }

        // The GoAway payload is read only when rejection is certain. A parse failure here
        // propagates to the caller as whatever the reader throws.
        var goAway = _tunnelServerPayloadReader.ReadGoAway(response.Payload);

        // A refusal specific to the account-private SSH configuration is checked first.
        var refusal = AccountPrivateSshHost.HandshakeRefusal(_tunnelClientOptions.AccountPrivateSsh is not null, goAway);
        // HandshakeRefusal is told whether an account-private SSH configuration is present and
        // returns an exception or null. When it returns one, that exception takes precedence over
        // every code-based check below.
        if (refusal is not null)
        {
            throw refusal;
        }

        // Held tunnel: not a permanent rejection.
        if (goAway.ErrorCode == StreamErrorCode.HeldTunnelRetry)
        {
            // HeldTunnelRetry is built from EffectiveTunnelId, so the retry path knows which
            // tunnel was held.
            throw Handshake.HeldTunnelRetry.OnRefused(EffectiveTunnelId);
        }

        // Every other GoAway code ends here. The formatted message combines the server's debug
        // text with the error code's name.
        throw PermanentRefusals.ForGoAway(goAway.ErrorCode, goAway.DebugData,
            RejectionMessageFormatter.FormatGoAwayRejection(goAway.DebugData, goAway.ErrorCode.ToString()));
    }

    /// <summary>
    /// Throws the owned <see cref="LicenceRefusedException"/> for a
    /// DiscoveryErrorCode the server returned, instead of the generic exception
    /// with bare text. No-op when the code isn't a permanent refusal.
    /// </summary>
    private static void ThrowIfPermanentV2Refusal(SessionNegotiationResponseV2 response, string prefix)
    {
        // FromDiscoveryError gives a nullable value, and null means the code is not a permanent
        // refusal. For example, with prefix "Negotiation failed: " and no server message, the
        // thrown text is "Negotiation failed: Unknown error".
        var refusal = PermanentRefusals.FromDiscoveryError(response.DiscoveryErrorCode);
        if (refusal is { } value)
        {
            throw new LicenceRefusedException(value.Kind, value.Code, prefix + (response.DiscoveryErrorMessage ?? "Unknown error"));
        }
    }

    /// <summary>
    /// Every path through this method ends in an exception, so a GoAway always ends the current
    /// session for the caller. The exception type tells the caller whether to retry: a licence
    /// refusal, a tunnel-limit error, or a generic ServerException.
    /// </summary>
    internal Task HandleGoAwayFrameAsync(TunnelFrame frame)
    {
        try
        {
            var goAway = _tunnelServerPayloadReader.ReadGoAway(frame.Payload);
            var reasonEx = goAway.DebugData ?? "Server requested disconnect";
            ConsoleHelper.WriteLine($"[CLIENT] GoAway received: {goAway.ErrorCode} - {reasonEx} (lastStream={goAway.LastStreamId})",
                ConsoleColor.Yellow);

            // The classification is computed before the stale-session handling, so one frame can
            // both reset the session and end in a permanent refusal.
            var nonRetryable = GoAwayClassifier.IsNonRetryable(goAway.ErrorCode, goAway.DebugData);

            // A stale session would be rejected again on every reconnect unless it is invalidated here.
            if (StaleSessionErrorCodes.IsStaleSession((int)goAway.ErrorCode))
            {
                // Forget the cached tunnel id so the next handshake starts fresh.
                _tunnelId = null;

                // A failed state transition is only logged. The exception below is still thrown,
                // so the session ends either way.
                if (_stateMachine is not null && !_stateMachine.TransitionTo(TunnelState.Reconnecting, "GoAway: session stale, fresh handshake"))
                {
                    ConsoleHelper.WriteLine(
                        $"[CLIENT] GoAway stale-session: could not leave {_stateMachine.CurrentState} for Reconnecting", ConsoleColor.Yellow);
                }
            }

            if (nonRetryable)
            {
                // Permanent refusal: surfaces as LicenceRefusedException.
                var (kindEx, codeEx) = PermanentRefusals.FromGoAway(goAway.ErrorCode, goAway.DebugData)!.Value;
                throw new LicenceRefusedException(kindEx, codeEx, "Server disconnected (permanent): " + reasonEx);
            }

            // TunnelLimitReached gets its own exception type so callers can tell it apart from
            // other temporary disconnects. Both carry the same "temporary" message prefix.
            throw goAway.ErrorCode == StreamErrorCode.TunnelLimitReached
                ? new TunnelLimitReachedException("Server disconnected (temporary): " + reasonEx)
                : new ServerException("Server disconnected (temporary): " + reasonEx);
        }
        catch (TunnelException)
        {
            // Permanent refusal (LicenceRefusedException) and the other typed
            // tunnel exceptions must propagate as-is — not re-wrapped as a
            // generic ServerException by the catch below.
            throw;
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Failed to parse GoAway payload: {ex.Message}");
            // Any non-tunnel failure, such as a payload that cannot be read, is wrapped with the
            // original exception kept as the inner exception.
            throw new ServerException("Failed to parse GoAway: " + ex.Message, ex);
        }
    }

    private void HandleWindowUpdateFrame(TunnelFrame frame,
        ConcurrentDictionary<Guid, StreamState> activeStreams)
    {
        try
        {
            // WINDOW_UPDATE payload is JSON
            var windowUpdateInfo =
                System.Text.Json.JsonSerializer.Deserialize<WindowUpdatePayload>(frame.Payload);

            // A missing payload, or an increment of zero or less, is rejected, so an update can
            // never shrink or reset the send window.
            if (windowUpdateInfo is null || windowUpdateInfo.WindowSizeIncrement <= 0)
            {
                ConsoleHelper.WriteLine($"[CLIENT] Invalid WINDOW_UPDATE for stream {frame.StreamId}");
                return;
            }

            // Updates for streams not in the map are ignored. This covers streams that
            // CleanupStream has already removed.
            if (!activeStreams.TryGetValue(frame.StreamId, out var streamState))
            {
                ConsoleHelper.WriteLine($"[CLIENT] WINDOW_UPDATE for unknown stream {frame.StreamId}");
                return;
            }

            // The increment is added to this stream's send controller only. The new window size is
            // read back just for the log line.
            streamState.SendController.OnWindowUpdate(windowUpdateInfo.WindowSizeIncrement);
            ConsoleHelper.WriteLine(
                $"[CLIENT] WINDOW_UPDATE: stream={frame.StreamId}, increment={windowUpdateInfo.WindowSizeIncrement}, " +
                $"newWindow={streamState.SendController.GetSendWindow()}");
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Failed to handle WINDOW_UPDATE: {ex.Message}");
        }
    }

    private async Task HandleDataRequestStreamFrameAsync(TunnelFrame frame,
        IConnectionPool? connectionPool, ConcurrentDictionary<Guid, StreamState> activeStreams, Guid sessionId, TcpStreamHandler tcpStreamHandler, CancellationToken ct)
    {
        // Check if this is a WebSocket stream
        if (_webSocketStreams.TryGetValue(frame.StreamId, out var wsContext))
        {
            // The WebSocket map is checked first, so an id present there is never treated as TCP
            // or framed data.
            await HandleWebSocketDataRequestAsync(wsContext, frame, connectionPool, sessionId, ct);
        }
        else if (!activeStreams.ContainsKey(frame.StreamId) && tcpStreamHandler != null)
        {
            // Plain TCP data — write directly to stream without framing
            if (frame.Payload.Length > 0)
            {
                // An empty payload is skipped, so nothing is written for a zero-length frame.
                // Because of the branch order, an id absent from activeStreams goes here whenever
                // a TCP handler is supplied. The implicit creation of a framed stream below is
                // reached only without one.
                await tcpStreamHandler.HandleDataRequestAsync(frame.StreamId, frame.Payload, ct);
            }
        }
        else
        {
            // Tier stream - get or create state with FLOW CONTROL
            if (!activeStreams.TryGetValue(frame.StreamId, out var streamState))
            {
                // Check limit for Tier stream creation
                var limitResult = _limitEnforcer.CanCreateStream(frame.StreamId);
                // When creation is denied but enforcement is off, or the action is LogOnly,
                // execution falls through and the stream is created anyway.
                if (!limitResult.IsAllowed)
                {
                    ConsoleHelper.WriteLine($"[CLIENT LIMIT] Implicit stream creation denied: {limitResult.Reason}");
                    if (_limitEnforcer.Limits.EnableLimitEnforcement &&
                        _limitEnforcer.Limits.ViolationAction != LimitViolationAction.LogOnly)
                    {
                        var errorFrame = new TunnelFrame
                        {
                            Type = TunnelFrameType.ErrorStream,
                            SessionId = sessionId,
                            StreamId = frame.StreamId,
                            Payload = Encoding.UTF8.GetBytes($"Limit exceeded: {limitResult.Reason}")
                        };
                        // The rejection is sent as an ErrorStream frame with a plain UTF-8 text
                        // payload. No state is created and the data is discarded.
                        await connectionPool.SendFrameAsync(frame.StreamId, errorFrame, ct);
                        return;
                    }
                }

                // A stream the server writes to without opening first is created here as Open,
                // with its own token source, and counted in the metrics.
                streamState = new StreamState(frame.StreamId) { State = StreamStateEnum.Open, CancellationTokenSource = new CancellationTokenSource() };
                activeStreams[frame.StreamId] = streamState;
                _metrics.RecordStreamCreated();
            }

            // FLOW CONTROL: Check if we can receive data
            if (frame.Payload.Length > 0)
            {
                // LIMIT: Check frame size limits
                var frameLimitResult = _limitEnforcer.CanSendFrame(frame.StreamId, frame.Payload.Length);
                // The size of this incoming payload is checked against the enforcer's per-frame
                // limits before any flow-control accounting.
                if (!frameLimitResult.IsAllowed)
                {
                    ConsoleHelper.WriteLine($"[CLIENT LIMIT] Frame limit violation: {frameLimitResult.Reason}");
                    if (_limitEnforcer.Limits.EnableLimitEnforcement &&
                        _limitEnforcer.Limits.ViolationAction != LimitViolationAction.LogOnly)
                    {
                        // TerminateSession completes the frame queue writer, which ends its
                        // readers, and faults the pending connection task with an IOException.
                        // Other enforcing actions just drop this frame.
                        if (_limitEnforcer.Limits.ViolationAction == LimitViolationAction.TerminateSession)
                        {
                            ConsoleHelper.WriteLine(
                                $"[CLIENT LIMIT] Terminating session due to limit violation");
                            _frameQueue.Writer.TryComplete();
                            _connectionFailedTcs?.TrySetException(
                                new IOException($"Session terminated: {frameLimitResult.Reason}"));
                            // This throws only if ct is already cancelled; otherwise execution
                            // reaches the return below.
                            ct.ThrowIfCancellationRequested();
                        }

                        return;
                    }
                }

                // The window is checked before any accounting, so an oversized frame changes
                // neither the window, the limits nor the metrics.
                if (!streamState.FlowController.CanReceive(frame.Payload.Length))
                {
                    // Window exceeded - drop data (protocol violation)
                    ConsoleHelper.WriteLine(
                        $"[CLIENT] Flow control violation: stream={frame.StreamId}, " +
                        $"frameSize={frame.Payload.Length}, window={streamState.FlowController.GetReceiveWindow()}");
                    return;
                }

                // Order matters here: the receive window is debited first, then limits and metrics
                // are recorded, then the bytes are buffered and the activity time refreshed.
                streamState.FlowController.OnDataReceived(frame.Payload.Length);
                _limitEnforcer.RecordFrameSent(frame.StreamId, frame.Payload.Length);
                _metrics.RecordFrameReceived(frame.Payload.Length);
                streamState.WriteToBuffer(frame.Payload);
                streamState.UpdateActivity();

                // FLOW CONTROL: Buffer low threshold - send WINDOW_UPDATE when needed
                var incrementForUpdate = streamState.FlowController.OnDataConsumed(frame.Payload.Length);
                if (incrementForUpdate > 0)
                {
                    // The WindowUpdate is awaited inline, so the next frame for this stream is
                    // handled only after the update send finishes or fails.
                    await SendWindowUpdateAsync(connectionPool, sessionId, frame.StreamId,
                        incrementForUpdate, ct);
                }
            }
        }
    }

    // Helper method to send WINDOW_UPDATE frame
    private async Task SendWindowUpdateAsync(IConnectionPool connectionPool, Guid sessionId, Guid streamId, int increment,
        CancellationToken ct)
    {
        // Every failure is logged and swallowed, so a failed update never aborts the data handling
        // that called it.
        try
        {
            // WINDOW_UPDATE payload is JSON-serialized WindowUpdatePayload
            var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                new WindowUpdatePayload { WindowSizeIncrement = increment },
                JsonOptions.Default);

            // The frame carries the stream id both as its own StreamId and as the pool's routing
            // key.
            var frame = new TunnelFrame
            {
                Type = TunnelFrameType.WindowUpdate,
                SessionId = sessionId,
                StreamId = streamId,
                Payload = payload
            };

            await connectionPool.SendFrameAsync(streamId, frame, ct);
            ConsoleHelper.WriteLine($"[CLIENT] Sent WINDOW_UPDATE: stream={streamId}, increment={increment}");
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine(
                $"[CLIENT] Failed to send WINDOW_UPDATE for stream={streamId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns true only for an IOException that wraps a SocketException whose code means a reset,
    /// aborted, shut down or missing connection. Any other IOException, including one with no inner
    /// exception, returns false.
    /// </summary>
    private static bool IsConnectionClosed(IOException ex)
    {
        return ex.InnerException is System.Net.Sockets.SocketException sockedEx &&
               (sockedEx.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionReset ||
                sockedEx.SocketErrorCode == System.Net.Sockets.SocketError.ConnectionAborted ||
                sockedEx.SocketErrorCode == System.Net.Sockets.SocketError.NotConnected ||
                sockedEx.SocketErrorCode == System.Net.Sockets.SocketError.Shutdown ||
                sockedEx.SocketErrorCode == System.Net.Sockets.SocketError.NetworkReset);
    }

    // === Backend Queue + Worker Pool ===

    /// <summary>
    /// Starts backend worker pool for parallel request handling
    /// </summary>
    private void StartBackendWorkers(CancellationToken ct)
    {
        // One task is created per allowed concurrent request. All tasks read the same queue, so at
        // most _maxConcurrentBackendRequests backend tasks run at once.
        _backendWorkers = new Task[_maxConcurrentBackendRequests];

        for (var i = 0; i < _maxConcurrentBackendRequests; i++)
        {
            // Copying the loop variable gives each lambda its own id. Without the copy, every
            // worker would share i and would likely see its final value.
            int workerId = i;
            // Passing ct to Task.Run as well means a worker that is already cancelled never
            // starts.
            _backendWorkers[i] = Task.Run(() => BackendWorkerAsync(workerId, ct), ct);
        }

        ConsoleHelper.WriteLine($"[CLIENT] Started {_maxConcurrentBackendRequests} backend workers");
    }

    /// <summary>
    /// Backend worker - processes tasks from queue
    /// </summary>
    private async Task BackendWorkerAsync(int workerId, CancellationToken ct)
    {
        try
        {
            // The loop ends when the queue's writer completes, or when ct is cancelled, which
            // surfaces as the OperationCanceledException caught below.
            await foreach (var task in _backendQueue.Reader.ReadAllAsync(ct))
            {
                try
                {
                    // A task that throws is logged inside the loop, so the worker goes on to the
                    // next queued item instead of exiting.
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
            // Normal shutdown
        }
    }

    /// <summary>
    /// Runs a small HTTP server that exposes an echo endpoint and a status endpoint, and keeps
    /// running until ct is cancelled.
    /// </summary>
    private async Task StartLocalAnalyzerAsync(CancellationToken ct)
    {
        ConsoleHelper.WriteLine($"[CLIENT] Starting local HTTP analyzer on :{_tunnelClientOptions.LocalAnalyzerPort}...");

        var app = WebApplication.CreateBuilder().Build();

        app.MapPost("/echo", async (HttpContext ctx) =>
        {
            using var reader = new StreamReader(ctx.Request.Body);
            // The read uses the analyzer's shutdown token rather than the request's own abort
            // token.
            var body = await reader.ReadToEndAsync(ct);
            ConsoleHelper.WriteLine("[LOCAL HTTP] Echo: " + body);
            return Results.Ok("Echoed: " + body);
        });

        app.MapGet("/status", () => "OK");

        // The server binds only to localhost on the configured port, so it does not listen on
        // other interfaces.
        app.Urls.Add($"http://localhost:{_tunnelClientOptions.LocalAnalyzerPort}");
        await app.RunAsync(ct);
    }

    // === V2 Multi-License Error Handling ===

    /// <summary>
    /// Displays detailed V2 error information to the user
    /// </summary>
    private void DisplayV2Error(SessionNegotiationResponseV2 response)
    {
        ConsoleHelper.WriteLine("\n╔════════════════════════════════════════════════════════╗", ConsoleColor.Red);
        ConsoleHelper.WriteLine("║            CONNECTION REJECTED BY SERVER               ║", ConsoleColor.Red);
        ConsoleHelper.WriteLine("╚════════════════════════════════════════════════════════╝\n", ConsoleColor.Red);

        ConsoleHelper.WriteLine("Error: " + (response.DiscoveryErrorMessage ?? "Unknown error"));
        ConsoleHelper.WriteLine($"Error Code: {response.DiscoveryErrorCode}\n");

        // Display rejected licenses
        if (response is { RejectedLicenses: not null } && response.RejectedLicenses.Count > 0)
        {
            ConsoleHelper.WriteLine("Rejected Licenses:");
            ConsoleHelper.WriteLine("─────────────────────────────────────────────────────────");

            foreach (var rejected in response.RejectedLicenses)
            {
                // Mask the license key in display
                var maskedKey = rejected.LicenseKey.Length > 8
                    ? $"{rejected.LicenseKey[..4]}***{rejected.LicenseKey[^4..]}"
                    : "***";

                ConsoleHelper.WriteLine($"\n  License: {maskedKey}", ConsoleColor.Yellow);
                ConsoleHelper.WriteLine($"    Tier: {rejected.Tier}");
                ConsoleHelper.WriteLine($"    Endpoint: {rejected.Endpoint}");
                ConsoleHelper.WriteLine($"    Reason: {GetRejectionReasonSymbol(rejected.Reason)} {rejected.Reason}");
                ConsoleHelper.WriteLine($"    Details: {rejected.ReasonMessage}");

                // Display hint if available
                var hint = GetRejectionReasonHint(rejected.Reason);
                if (!string.IsNullOrEmpty(hint))
                {
                    ConsoleHelper.WriteLine($"    [HINT] {hint}", ConsoleColor.Cyan);
                }
            }

            ConsoleHelper.WriteLine("\n─────────────────────────────────────────────────────────");
        }

        // Display actionable suggestions
        ConsoleHelper.WriteLine("\n[SUGGESTIONS] What you can do:");
        // The error code may be null, and null falls to the default arm, so a generic suggestion
        // is still shown.
        var suggestion = GetErrorSuggestion(response.DiscoveryErrorCode);
        if (!string.IsNullOrEmpty(suggestion))
        {
            ConsoleHelper.WriteLine($"   {suggestion}", ConsoleColor.Green);
        }

        ConsoleHelper.WriteLine("\n");

        // Log to event bus for diagnostics
        _eventBus?.Publish(new LogMessageReceived
        {
            Level = "ERROR",
            Message = $"[V2 ERROR] {response.DiscoveryErrorCode}: {response.DiscoveryErrorMessage}"
        });
    }

    /// <summary>
    /// Returns a symbol representing each rejection reason for quick visual scanning
    /// </summary>
    private static string GetRejectionReasonSymbol(LicenseUnavailabilityReason reason)
    {
        // Any reason not listed here, including values added later, shows as "[ERROR]".
        return reason switch
        {
            LicenseUnavailabilityReason.Expired => "[EXPIRED]",
            LicenseUnavailabilityReason.Inactive => "[INACTIVE]",
            LicenseUnavailabilityReason.EndpointTypeNotSupported => "[NOT_SUPPORTED]",
            LicenseUnavailabilityReason.EndpointBusy => "[BUSY]",
            LicenseUnavailabilityReason.PortNotAllocated => "[NO_PORT]",
            _ => "[ERROR]"
        };
    }

    private static string? GetRejectionReasonHint(LicenseUnavailabilityReason reason)
    {
        // Reasons without a specific hint return null, which DisplayV2Error takes as "print no
        // hint line".
        return reason switch
        {
            LicenseUnavailabilityReason.Expired => "Renew your subscription at https://portal.example/dashboard",
            LicenseUnavailabilityReason.Inactive => "Enable this license at https://portal.example/dashboard or contact support",
            LicenseUnavailabilityReason.EndpointTypeNotSupported => "Upgrade to Personal or higher tier for TCP tunnels at https://portal.example/upgrade",
            LicenseUnavailabilityReason.EndpointBusy => "Use --force flag to replace existing tunnel or stop running client",
            LicenseUnavailabilityReason.PortNotAllocated => "TCP tunnels require a reserved port. Contact support@portal.example for port assignment",
            _ => null
        };
    }

    /// <summary>
    /// Returns an actionable suggestion for resolving the error
    /// </summary>
    private static string? GetErrorSuggestion(DiscoveryErrorCode? errorCode)
    {
        // The default arm also matches a null code, so this method always returns a non-null
        // suggestion.
        return errorCode switch
        {
            DiscoveryErrorCode.LicenseKeyRequired => "Register a license key using: zenlezo register <YOUR_LICENSE_KEY>",
            DiscoveryErrorCode.LicenseKeyExpired => "Renew your subscription at https://portal.example/dashboard",
            DiscoveryErrorCode.LicenseKeyInvalid => "Check your dashboard at https://portal.example/dashboard or contact support@portal.example",
            DiscoveryErrorCode.TcpNotSupportedInReservedTier => "Upgrade to Personal tier or higher at https://portal.example/upgrade for TCP tunnels",
            DiscoveryErrorCode.TunnelAlreadyExists => "Stop existing tunnels or use --force flag to replace them",
            DiscoveryErrorCode.SubscriptionPaymentRequired => "Complete payment at https://portal.example/dashboard",
            DiscoveryErrorCode.InternalServerError => "Server encountered an error. Check server logs or contact support@portal.example",
            _ => "Visit https://portal.example/docs for troubleshooting"
        };
    }

    /// <summary>
    /// Gets a hardware thumbprint (device ID) for this client.
    /// </summary>
    private static string GetHardwareThumbprint()
    {
        return Tunnel.ClientCore.Infrastructure.HardwareThumbprintProvider.GetThumbprint();
    }

    /// <summary>
    /// Creates handshake payload for testing purposes.
    /// </summary>
    internal HandshakePayload CreateHandshakePayloadForTesting(string hardwareThumbprint, Guid? tunnelId)
    {
        // Builds the payload with the configured secret token and protocol, no capabilities, and
        // sync signals turned off, using the thumbprint and tunnel id the caller passes in.
        return Handshake.HandshakePayloadFactory.Create(
            hardwareThumbprint,
            _tunnelClientOptions.SecretToken,
            _tunnelClientOptions.Protocol,
            tunnelId,
            capabilities: null,
            syncSignalsSupported: false);
    }

    /// <summary>
    /// This method reads and resets the counter but never increments _reconnectAttempts or sets
    /// _lastReconnectTime. For example, with two attempts and the last one 20 seconds ago it
    /// returns false, and 45 seconds ago it returns true. After more than five minutes of quiet,
    /// five attempts are reset to zero and it returns true.
    /// </summary>
    private bool ShouldAttemptReconnect()
    {
        // Circuit breaker: don't reconnect too frequently
        var timeSinceLastReconnect = DateTime.UtcNow - _lastReconnectTime;
        if (timeSinceLastReconnect.TotalMinutes > 5)
        {
            _reconnectAttempts = 0; // Reset counter after 5 minutes
        }

        // The limit check comes after the reset, so a quiet period of over five minutes always
        // clears a counter that had reached the maximum.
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
