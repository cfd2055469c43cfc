using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Polly.Retry;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Exceptions;
using Tunnel.ClientCore.Identity;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.WebSocket;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

namespace Tunnel.ClientCore;

public sealed partial class TunnelClient : IDisposable
{
    /// <summary>
    /// Handles WebSocket DATA frame - performs HTTP Upgrade handshake and establishes bidirectional communication
    /// </summary>
    private async Task HandleWebSocketDataRequestAsync(WebSocketStreamContext wsContext,
                                                       TunnelFrame            frame,
                                                       IConnectionPool        connectionPool,
                                                       Guid                   sessionId,
                                                       CancellationToken      ct)
    {
        if (frame.Payload.Length == 0)
        {
            // Empty data frame - just keepalive
            return;
        }

        // First DATA frame is the HTTP Upgrade request
        if (wsContext.UpgradeCompleted)
        {
            // After upgrade, forward raw data to backend
            await wsContext.BackendStream.WriteAsync(frame.Payload, ct);
            await wsContext.BackendStream.FlushAsync(ct);
            return;
        }

        ConsoleHelper.WriteLine($"[CLIENT WS] Received HTTP Upgrade request: {frame.Payload.Length} bytes");

        try
        {
            // Send Upgrade request to backend
            await wsContext.BackendStream.WriteAsync(frame.Payload, ct);
            await wsContext.BackendStream.FlushAsync(ct);
            ConsoleHelper.WriteLine("[CLIENT WS] Sent Upgrade request to backend");

            // Read response from backend
            var responseBuffer = new MemoryStream();
            var quickBuffer = new byte[8192];
            var headersFound = false;

            while (!headersFound)
            {
                var bytesRead = await wsContext.BackendStream.ReadAsync(quickBuffer, ct);
                if (bytesRead == 0)
                {
                    throw new IOException("Backend closed connection before sending response");
                }

                responseBuffer.Write(quickBuffer, 0, bytesRead);
                var responseBytes = responseBuffer.ToArray();
                var responseText = Encoding.UTF8.GetString(responseBytes);

                if (responseText.Contains("\r\n\r\n"))
                {
                    headersFound = true;
                }
            }

            var finalResponse = responseBuffer.ToArray();
            var responseString = Encoding.UTF8.GetString(finalResponse);
            ConsoleHelper.WriteLine($"[CLIENT WS] Backend response: {responseString.Split('\n')[0].Trim()}");

            // Check if backend accepted the upgrade (101 Switching Protocols)
            if (responseString.StartsWith("HTTP/1.1 101"))
            {
                ConsoleHelper.WriteLine("[CLIENT WS] Backend accepted WebSocket upgrade (101)");

                // Send response back to server
                await connectionPool.SendFrameAsync(frame.StreamId,
                                                    new TunnelFrame
                                                    {
                                                        Type     = TunnelFrameType.WebSocketDataResponse,
                                                        SessionId = sessionId,
                                                        StreamId = frame.StreamId,
                                                        Payload  = finalResponse,
                                                        Metadata = _correlation.GetFrameMetadata(frame.StreamId)
                                                    },
                                                    ct);

                // Mark upgrade as complete and start bidirectional relay
                wsContext.UpgradeCompleted = true;
                StartBidirectionalRelay(wsContext, connectionPool, sessionId);
                ConsoleHelper.WriteLine("[CLIENT WS] WebSocket tunnel established, bidirectional relay started");
            }
            else
            {
                ConsoleHelper.WriteLine("[CLIENT WS] Backend rejected WebSocket upgrade");

                // Send rejection to server
                await connectionPool.SendFrameAsync(frame.StreamId,
                                                    new TunnelFrame
                                                    {
                                                        Type     = TunnelFrameType.WebSocketDataResponse,
                                                        SessionId = sessionId,
                                                        StreamId = frame.StreamId,
                                                        Payload  = finalResponse,
                                                        Metadata = _correlation.GetFrameMetadata(frame.StreamId)
                                                    },
                                                    ct);

                CleanupStream(frame.StreamId);
            }
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT WS] Error during WebSocket handshake: {ex.Message}");

            // Send error to server
            await connectionPool.SendFrameAsync(frame.StreamId,
                                                new TunnelFrame
                                                {
                                                    Type     = TunnelFrameType.Error,
                                                    SessionId = sessionId,
                                                    StreamId = frame.StreamId,
                                                    Payload  = Encoding.UTF8.GetBytes($"WebSocket handshake failed: {ex.Message}"),
                                                    Metadata = _correlation.GetFrameMetadata(frame.StreamId)
                                                },
                                                ct);

            CleanupStream(frame.StreamId);
        }
    }

    /// <summary>
    /// Starts bidirectional relay between user and backend WebSocket
    /// </summary>
    private void StartBidirectionalRelay(WebSocketStreamContext wsContext,
                                         IConnectionPool        connectionPool,
                                         Guid                   sessionId)
    {
        var proxyStream = new ProxyStreamingWriter(connectionPool,
                                                               sessionId,
                                                               wsContext.StreamId,
                                                               _limitEnforcer,
                                                               _correlation);

        // Backend → Client
        _ = Task.Run(async () =>
                     {
                         var buffer = ArrayPool<byte>.Shared
                                                     .Rent(65536);
                         try
                         {
                             while (!wsContext.Cts.Token
                                              .IsCancellationRequested)
                             {
                                 var bytesRead = await wsContext.BackendStream.ReadAsync(buffer, wsContext.Cts.Token);
                                 if (bytesRead == 0)
                                 {
                                     ConsoleHelper.WriteLine("[CLIENT WS] Backend closed connection");
                                     break;
                                 }

                                 await proxyStream.WriteAsync(buffer.AsMemory(0, bytesRead), wsContext.Cts.Token);
                             }
                         }
                         catch (OperationCanceledException)
                         {
                             // Normal cancellation
                         }
                         catch (Exception ex)
                         {
                             ConsoleHelper.WriteLine($"[CLIENT WS] Backend→Client error: {ex.Message}");
                         }
                         finally
                         {
                             ArrayPool<byte>.Shared
                                            .Return(buffer);

                             // Send close frame to server
                             try
                             {
                                 await connectionPool.SendFrameAsync(wsContext.StreamId,
                                                                     new TunnelFrame
                                                                     {
                                                                         Type     = TunnelFrameType.WebSocketCloseRequest,
                                                                         SessionId = sessionId,
                                                                         StreamId = wsContext.StreamId,
                                                                         Metadata = _correlation
                                                                                   .GetFrameMetadata(wsContext.StreamId)
                                                                     },
                                                                     CancellationToken.None);
                                 ConsoleHelper.WriteLine("[CLIENT WS] Sent CloseResponseStream");
                             }
                             catch
                             {
                             }

                             // Cleanup
                             CleanupStream(wsContext.StreamId);
                         }
                     },
                     wsContext.Cts.Token);

        // Client → Backend is handled in HandleWebSocketDataRequestAsync
    }

    /// <summary>
    /// Формирует публичный TCP endpoint для tcp протокола.
    /// </summary>
    /// <param name="bootstrapResponse">Ответ auth сервера, содержащий PublicHost</param>
    /// <param name="metadata">Метаданные туннеля, содержащие назначенный TcpPort</param>
    /// <returns>Строка в формате "edge1.example:31188"</returns>
    public static string FormatPublicTcpEndpoint(BootstrapResponse bootstrapResponse,
                                                 TunnelMetadata    metadata)
    {
        if (metadata.Protocol != SessionProtocol.Tcp)
            throw new ArgumentException($"This method is only valid for TCP protocol tunnels. Current protocol: {metadata.Protocol}",
                                        nameof(metadata));

        if (metadata.TcpPort is null)
            throw new ArgumentException("TcpPort is required in TunnelMetadata to form public TCP endpoint",
                                        nameof(metadata));

        if (string.IsNullOrWhiteSpace(bootstrapResponse.PublicHost))
            throw new ArgumentException("PublicHost is required in BootstrapResponse to form public TCP endpoint",
                                        nameof(bootstrapResponse));

        return $"{bootstrapResponse.PublicHost}:{metadata.TcpPort.Value}";
    }


    /// <summary>
    /// Disposes the tunnel client and stops all background tasks.
    /// Ensures clean shutdown when the client is terminated externally (SIGTERM/SIGKILL).
    /// </summary>
    public void Dispose()
    {
        try
        {
            // Cancel main operations
            _cancellationTokenSource?.Cancel();
            
            // Wait for backend workers
            if (_backendWorkers is
                {
                    Length: > 0
                })
            {
                try
                {
                    _backendQueue.Writer.Complete(null);
                }
                catch (ChannelClosedException ex)
                {
                    // Channel already closed - this is expected if backend workers completed first
                    ConsoleHelper.WriteLine($"[CLIENT] Warning: Backend queue already closed during Dispose: {ex.Message}");
                }
                catch (Exception ex)
                {
                    ConsoleHelper.WriteLine($"[CLIENT] Warning: Error closing backend queue: {ex.Message}");
                }

                try
                {
                    // Wait for all workers to complete with timeout
                    var timeout = TimeSpan.FromSeconds(5);
                    if (!Task.WaitAll(_backendWorkers, timeout))
                    {
                        ConsoleHelper.WriteLine(
                                                $"[CLIENT] Warning: {_backendWorkers.Length} backend workers did not complete within timeout");
                    }
                }
                catch (Exception ex)
                {
                    ConsoleHelper.WriteLine($"[CLIENT] Warning: Error waiting for backend workers: {ex.Message}");
                }
            }

            // Cleanup active WebSocket streams
            foreach (var stream in _webSocketStreams)
            {
                try
                {
                    stream.Value
                          .Dispose();
                }
                catch
                {
                }
            }

            _webSocketStreams.Clear();

            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = null;

            // Dispose Health Check client
            _healthCheckClient?.Dispose();
            _healthCheckClient = null;
        }
        catch (Exception ex)
        {
            // Ignore all errors during dispose, but log for debugging
            ConsoleHelper.WriteLine($"[CLIENT] Warning: Exception during Dispose: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads what the desired tunnel state says about this client before it brings the
    /// tunnel up, and applies an answer of stopped as a locally-executed stop.
    /// </summary>
    /// <remarks>
    /// Runs after the identity handshake — what the server holds about this client is only
    /// known once that client is who it says it is — and before the first
    /// connect, so a stopped mapping never reaches the data plane.
    ///
    /// Startup is the one place an accepted stop is held, and not applied. There is no tunnel
    /// for a state machine to bring down yet; nor would one held still be desired by the
    /// server a few minutes on. Until the supervisor takes the stop over, the client holds it
    /// and answers it: it raises the same StopRequested a run or a teardown raises, and
    /// waits for the supervisor's answer before it touches anything — the answer is that this
    /// client's identity is what keeps it stopped across restarts, not its process.
    ///
    /// Every branch that finds the tunnel NOT desired to be stopped returns Running and lets
    /// the bring-up carry on as it always has: no answer, unreadable, a host that never
    /// dispatched, or a stop that could not be applied — a client asked to stop that refused
    /// it says so, and running as usual is the safe side to be wrong on.
    /// </remarks>
    private async Task<StartupIntent> ApplyStartupControlAsync(
        IReadOnlyList<DesiredTunnelState>? desiredTunnelStates,
        Guid                               tunnelId,
        Guid                               licenseId,
        CancellationToken                  cancellationToken)
    {
        var intent = ReadStartupIntent(desiredTunnelStates, tunnelId);
        if (intent != StartupIntent.Stopped)
        {
            ConsoleHelper.WriteLine(intent == StartupIntent.Running
                                        ? "[CLIENT INTENT] Desired state for this tunnel: running"
                                        : "[CLIENT INTENT] Desired state for this tunnel not stated - running as usual");
            return intent;
        }

        if (_eventBus is null || _eventBus.GetSubscriberCount<StopRequested>() == 0)
        {
            // A client with no supervision to be held by would take the word for the whole
            // session — everything it opened would count as bought after the stop. No accounting
            // changes hands, so there is nothing to hold with and the client brings its tunnel
            // up as it always does.
            ConsoleHelper.WriteLine(
                                    "[CLIENT INTENT] Desired state for this tunnel is stopped, but this client has no supervisor to hold it - running as usual");
            return StartupIntent.Unreadable;
        }

        // Held and exchanged rather than returned through one primitive per contract question
        // so that a supervisor turns into a service without this client changing.
        var stopRequest = new StopRequested
                          {
                              CommandId = Guid.NewGuid(),
                              TunnelId  = tunnelId,
                              LicenseId = licenseId,
                              IssuedBy  = "reconcile",
                              Reason    = "desired state at handshake is stopped",
                              AtHandshake = true
                          };

        _eventBus.Publish(stopRequest);

        ControlDispatchOutcome outcome;
        try
        {
            outcome = await stopRequest.Dispatched.WaitAsync(MaxControlDispatchBudget)
                                       .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // A host that never takes the request up — every client that has no supervision
            // at all — gets the old answer: the stop was observed, and the client carries on
            // as it did before the desired state was consulted.
            ConsoleHelper.WriteLine(
                                    "[CLIENT INTENT] Desired state for this tunnel is stopped, but the supervisor did not answer - running as usual");
            return StartupIntent.Unreadable;
        }

        if (outcome.Result != "applied" && outcome.Result != "already-in-state")
        {
            ConsoleHelper.WriteLine(
                                    $"[CLIENT INTENT] Desired state for this tunnel is stopped, but the stop was not applied ({outcome.Reason}) - running as usual");
            return StartupIntent.Unreadable;
        }

        ConsoleHelper.WriteLine(
                                "[CLIENT INTENT] Desired state for this tunnel is stopped - not bringing it up");
        _eventBus.Publish(new TunnelStateChanged
                          {
                              OldState = _stateMachine is null ? TunnelState.Untracked : _stateMachine.CurrentState,
                              NewState = TunnelState.Stopped,
                              Reason   = stopRequest.Reason,
                              DisconnectReason = DisconnectedReason.ControlPlaneStop
                          });

        // Held until the host, not the client, ends the session. There is no tunnel yet, and
        // a stopped client must not be reaped as crashed.
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Delay(Timeout.Infinite, cancellationToken)
                  .ConfigureAwait(false);
        return StartupIntent.Stopped;
    }

    /// <summary>
    /// The data plane reported that this client's tunnel no longer exists on the server.
    /// Forget the identity the mux uplink is holding so the bring-up that follows sends a
    /// first connection rather than resuming one the server has already given up on, and
    /// wake the bring-up so it ends the old attempt instead of riding out its own timers.
    ///
    /// Handling is unconditional — it fires when the server vouches for what it found, and
    /// the control plane confirms the tunnel is absent before it says how long to wait, so
    /// neither ever needed this client to corroborate. The same event from every client at
    /// once is not a stampede because every connection inside the episode is
    /// client_hello_rejected and never reaches this handler, and the bring-up it wakes has
    /// a floor the gate cannot pull under. Idempotent: a tunnel that is already gone from
    /// the server cannot be confirmed gone again, so a second application is impossible
    /// rather than merely unlikely.
    /// </summary>
    private Task OnDataPlaneSessionStale(DataPlaneSessionStale evt)
    {
        // The old identity must be gone before the wake, not after: the loop it wakes sends
        // its first connection the instant it wakes, and that connection resumes whatever
        // identity is held. Clearing second would race the very thing the event is telling
        // us is wrong.
        _tunnelId = null;

        _connectionFailedTcs?.TrySetException(new ServerException(evt.Reason));
        return Task.CompletedTask;
    }
}
