/*
 * Handles remote configuration commands and read queries that arrive as control envelopes, and
 * opens new tunnel streams for the session. Both managed handlers check a snapshot of
 * `_managedReadSession`: frame size, session id, license, tunnel, client instance, issue time and
 * deadline. Anything that fails is dropped with no reply. While `_managedReadReplyTail` is
 * unfinished, new requests are dropped as well, so only one reply is in flight at a time.
 * `HandleOpenStreamAsync` parses the stream metadata and hands TCP streams to the TCP handler.
 * Other streams pass the limit check and are registered in `activeStreams`; WebSocket streams also
 * connect to the backend and send an `Error` frame if that connection fails.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Nerdbank.Streams;
using Tunnel.ClientCore.Configuration;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Limits;
using Tunnel.ClientCore.Tcp;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.WebSocket;
using Tunnel2.ProxyEntry.Client;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;

namespace Tunnel.ClientCore;

/// <summary>
/// Tunnel client that handles concurrent streams, TCP streams, WebSocket upgrades
/// and managed configuration commands.
/// </summary>
public sealed partial class TunnelClient : IDisposable
{
    /// <summary>
    /// Size caps on the raw frame payload: 16 KiB for read queries and 64 KiB for configure
    /// commands. Larger frames are dropped without an answer.
    /// </summary>
    private const int MaxManagedReadQueryBytes = 16 * 1024;
    private const int MaxManagedCommandBytes = 64 * 1024;
    /// <summary>
    /// Guards reads of `_managedReadReplyTail`, so the busy check sees a consistent task reference.
    /// </summary>
    private readonly object _managedReadSendGate = new();
    private readonly ProxyEntryPayloadReader _proxyEntryPayloadReader = new();
    /// <summary>
    /// Volatile so each handler sees the latest binding. A null value means every managed op is
    /// dropped.
    /// </summary>
    private volatile ManagedReadSession? _managedReadSession;
    /// <summary>
    /// Starts completed so the first command or query after startup is not treated as busy.
    /// </summary>
    private Task _managedReadReplyTail = Task.CompletedTask;

    /// <summary>
    /// Returns false only for ops it does not own, leaving them to other handlers. For "configure"
    /// and "configuration-report" it always returns true, even when the envelope is rejected or
    /// dispatch throws.
    /// </summary>
    private async Task<bool> TryHandleManagedConfigurationCommandAsync(
        ControlEnvelope command,
        IConnectionPool pool,
        Guid session,
        TunnelFrame frame,
        CancellationToken callerToken)
    {
        if (command.Op is not ("configure" or "configuration-report"))
        {
            return false;
        }

        // One snapshot of binding, timestamp and wall time. It is reused for validation, the reply
        // budget and the receipt callback.
        var binding = _managedReadSession;
        var clock = ManagedReadClock;
        var started = clock.GetTimestamp();
        var now = clock.GetUtcNow();

        // "configuration-report" is claimed above but always rejected here, so it is swallowed.
        // The identity fields must equal the bound session exactly, and a cancelled caller token
        // also drops the command.
        if (command.Op != "configure"
            || frame.Payload.Length > MaxManagedCommandBytes
            || binding is null
            || !CurrentManagedRead(binding, pool, session)
            || frame.SessionId != session
            || !RemoteConfigurationVocabulary.IsValid(command, true, out _)
            || command.LicenseId != binding.License
            || command.TunnelId != binding.Tunnel
            || command.ExpectedClientInstanceId != binding.Slot.ClientInstanceId
            || !RemoteConfigurationTiming.IssuedWithinClockSkew(command.IssuedAtUtc, now)
            || command.DeadlineUtc <= now
            || callerToken.IsCancellationRequested)
        {
            // True means consumed; no rejection reply is sent.
            return true;
        }

        // Time left to reply, capped at 5 seconds. A deadline 30 s away gives 5 s, and one 2 s
        // away gives 2 s.
        var budget = command.DeadlineUtc - now;
        if (budget > TimeSpan.FromSeconds(5))
        {
            budget = TimeSpan.FromSeconds(5);
        }

        // If an earlier reply is still pending, this command is dropped rather than queued.
        lock (_managedReadSendGate)
        {
            if (!_managedReadReplyTail.IsCompleted)
            {
                return true;
            }
        }

        var configuration = command.Configuration;
        var request = new RemoteConfigurationRequest
        {
            Version = configuration.V,
            ExpectedRevision = configuration.ExpectedRevision,
            Backend = configuration.Backend,
            Protocol = configuration.Protocol,
            MaxConcurrentTcpConnections = configuration.MaxConcurrentTcpConnections
        };
        // Built from the binding's license, tunnel and instance id, which the checks above proved
        // equal to the command's values.
        var remoteCommand = new RemoteConfigurationCommand(
            binding.Slot.ClientInstanceId,
            command.CommandId,
            binding.License,
            binding.Tunnel,
            command.IssuedAtUtc,
            command.DeadlineUtc,
            command.IssuedBy,
            request);

        // The binding and cancellation are checked again immediately before dispatch.
        if (!CurrentManagedRead(binding, pool, session) || callerToken.IsCancellationRequested)
        {
            return true;
        }

        // Exceptions from dispatch or from the receipt callback are swallowed; the command still
        // counts as handled.
        try
        {
            // The controller calls back with a receipt, which is sent under the same clock, start
            // timestamp and capped budget.
            await binding.Controller.DispatchAsync(
                remoteCommand,
                new ManagedConfigurationBinding(
                    binding.Slot.ClientInstanceId,
                    binding.License,
                    binding.Tunnel,
                    binding.Session,
                    binding.Run.RunId)
                {
                    AuthenticatedProtocol = binding.Protocol
                },
                (receipt, token) => SendManagedConfigurationReceiptAsync(binding, command, receipt, pool, session, clock, started, budget, token),
                callerToken).ConfigureAwait(false);
        }
        catch
        {
        }

        return true;
    }

    /// <summary>
    /// Answers "configuration-read" with either the current projection or the receipt of an earlier
    /// command. Rejected queries get no answer.
    /// </summary>
    private async Task<bool> TryHandleManagedConfigurationReadAsync(
        ControlEnvelope query,
        TunnelFrame frame,
        IConnectionPool pool,
        Guid session)
    {
        if (query.Op is not ("configuration-read" or "configuration-read-report"))
        {
            return false;
        }

        var binding = _managedReadSession;
        var clock = ManagedReadClock;
        var started = clock.GetTimestamp();
        var now = clock.GetUtcNow();

        // Unlike the command path, there is no caller token, so cancellation cannot stop a read.
        if (query.Op != "configuration-read"
            || frame.Payload.Length > MaxManagedReadQueryBytes
            || binding is null
            || !CurrentManagedRead(binding, pool, session)
            || frame.SessionId != session
            || !RemoteConfigurationReadVocabulary.IsValid(query, true, out _)
            || query.LicenseId != binding.License
            || query.TunnelId != binding.Tunnel
            || query.ExpectedClientInstanceId != binding.Slot.ClientInstanceId
            || !RemoteConfigurationTiming.IssuedWithinClockSkew(query.IssuedAtUtc, now)
            || query.DeadlineUtc <= now)
        {
            return true;
        }

        var budget = query.DeadlineUtc - now;
        if (budget > TimeSpan.FromSeconds(5))
        {
            budget = TimeSpan.FromSeconds(5);
        }

        lock (_managedReadSendGate)
        {
            if (!_managedReadReplyTail.IsCompleted)
            {
                return true;
            }
        }

        var read = query.ConfigurationRead;
        RemoteConfigurationReadResult result;
        try
        {
            // A projection is available only for this tunnel and the run's revision.
            // `RuntimeRevision` is preferred over `Revision`: with RuntimeRevision null, Revision
            // 7 and a run revision of 7, it is available.
            if (read.Kind == "projection")
            {
                var projection = binding.Controller.ReadProjection();
                if (projection is null
                    || projection.TunnelId != binding.Tunnel
                    || (projection.RuntimeRevision ?? projection.Revision) != binding.Run.Revision)
                {
                    result = Unavailable(read, "unavailable");
                }
                else
                {
                    result = new RemoteConfigurationReadResult
                    {
                        V = 1,
                        Kind = read.Kind,
                        Availability = "available",
                        Projection = new RemoteConfigurationProjection
                        {
                            V = 1,
                            Revision = projection.Revision,
                            Protocol = projection.Protocol,
                            Backend = projection.Backend,
                            BackendRedacted = projection.BackendRedacted,
                            MaxConcurrentTcpConnections = projection.MaxConcurrentTcpConnections
                        }
                    };
                }
            }
            else
            {
                // `OriginalCommandId.Value` throws when it is null; the catch below turns that
                // into "unavailable".
                var receipt = binding.Controller.ReadReceipt(
                    read.OriginalCommandId!.Value,
                    new ManagedConfigurationBinding(
                        binding.Slot.ClientInstanceId,
                        binding.License,
                        binding.Tunnel,
                        binding.Session,
                        binding.Run.RunId));

                // The receipt must echo the requested command id and carry a non-empty original
                // session and a digest, otherwise the answer is "unknown".
                if (receipt.OriginalCommandId == read.OriginalCommandId
                    && receipt.OriginalSessionId is { } originalSessionId
                    && originalSessionId != Guid.Empty
                    && receipt.CommandDigest is not null)
                {
                    result = new RemoteConfigurationReadResult
                    {
                        V = 1,
                        Kind = read.Kind,
                        Availability = "available",
                        OriginalCommandId = receipt.OriginalCommandId,
                        OriginalSessionId = originalSessionId,
                        CommandDigest = receipt.CommandDigest,
                        Receipt = new RemoteConfigurationReceipt
                        {
                            V = 1,
                            State = receipt.State,
                            Revision = receipt.Revision,
                            ReasonCode = receipt.ReasonCode
                        }
                    };
                }
                else
                {
                    result = Unavailable(read, "unknown");
                }
            }
        }
        catch
        {
            result = Unavailable(read, "unavailable");
        }

        // An answer that fails validation is replaced by an "unavailable" one, so an accepted
        // query always gets a valid reply.
        var answer = ReadAnswer(query, result);
        if (!RemoteConfigurationReadVocabulary.IsValid(answer, true, out _))
        {
            answer = ReadAnswer(query, Unavailable(read, "unavailable"));
        }

        // Sent with the default token, so only the budget limits the send.
        await SendManagedAnswerAsync(binding, pool, session, query, answer, clock, started, budget, default).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Registers a new stream from an OpenStream frame. TCP streams go to `tcpStreamHandler`; other
    /// streams are tracked in `activeStreams`, and WebSocket streams get a backend socket.
    /// </summary>
    private async Task HandleOpenStreamAsync(
        TunnelFrame frame,
        TcpStreamHandler? tcpStreamHandler,
        CancellationToken ct,
        ConcurrentDictionary<Guid, StreamState> activeStreams,
        IConnectionPool connectionPool,
        Guid sessionId)
    {
        // Stays null when parsing fails; the stream is then treated as neither TCP nor WebSocket
        // but is still registered.
        TunnelStreamMetadataDto? metadata = null;
        try
        {
            metadata = _proxyEntryPayloadReader.ReadStreamMetadata(frame.Payload);
        }
        catch (Exception ex)
        {
            ConsoleHelper.WriteLine($"[CLIENT] Metadata parse failed: {ex.Message}");
        }

        // TCP streams skip the limit check and are not added to `activeStreams` here.
        if (metadata is not null && metadata.Kind == StreamKind.Tcp)
        {
            ConsoleHelper.WriteLine($"[CLIENT] TCP OpenStream: stream={frame.StreamId}");
            if (tcpStreamHandler == null)
            {
                ConsoleHelper.WriteLine("[CLIENT] TCP stream rejected: tcpStreamHandler not initialized");
                return;
            }

            await tcpStreamHandler.HandleOpenStreamAsync(frame.StreamId, ct);
            return;
        }

        // A denial stops the stream only when enforcement is on and the action is not `LogOnly`;
        // otherwise it is just logged and the stream proceeds.
        var limitCheck = _limitEnforcer.CanCreateStream(frame.StreamId);
        if (!limitCheck.IsAllowed)
        {
            ConsoleHelper.WriteLine($"[CLIENT LIMIT] Stream creation denied: {limitCheck.Reason}");
            if (_limitEnforcer.Limits.EnableLimitEnforcement
                && _limitEnforcer.Limits.ViolationAction != LimitViolationAction.LogOnly)
            {
                return;
            }
        }

        // Registered before any backend connect, and it overwrites any existing entry with the
        // same stream id.
        var streamState = new StreamState(frame.StreamId)
        {
            State = StreamStateEnum.Open,
            CancellationTokenSource = new CancellationTokenSource(),
            Metadata = metadata
        };
        activeStreams[frame.StreamId] = streamState;
        _metrics.RecordStreamCreated();

        // Only protocol "Ws" connects to the backend here; other streams end after registration.
        if (metadata?.Protocol == "Ws")
        {
            ConsoleHelper.WriteLine($"[CLIENT WS] WebSocket OpenStream detected: stream={frame.StreamId}");
            var wsContext = new WebSocketStreamContext(frame.StreamId, ct);
            try
            {
                wsContext.BackendSocket = new TcpClient();
                await wsContext.BackendSocket.ConnectAsync(_tunnelClientOptions.BackendHost, _tunnelClientOptions.BackendPort, ct);
                wsContext.BackendStream = wsContext.BackendSocket.GetStream();
                ConsoleHelper.WriteLine($"[CLIENT WS] Connected to backend {_tunnelClientOptions.BackendHost}:{_tunnelClientOptions.BackendPort}");
                // Added to `_webSocketStreams` only after a successful connect.
                _webSocketStreams[frame.StreamId] = wsContext;
            }
            catch (Exception ex)
            {
                // On connect failure the context is disposed, the failure recorded, the stream
                // cleaned up and an `Error` frame carrying the exception message sent back.
                ConsoleHelper.WriteLine($"[CLIENT WS] Failed to connect to backend: {ex.Message}");
                wsContext.Dispose();
                _metrics.RecordStreamFailed(null);
                CleanupStream(frame.StreamId);
                await connectionPool.SendFrameAsync(
                    frame.StreamId,
                    new TunnelFrame
                    {
                        Type = TunnelFrameType.Error,
                        SessionId = sessionId,
                        StreamId = frame.StreamId,
                        Payload = Encoding.UTF8.GetBytes($"Backend connection failed: {ex.Message}"),
                        Metadata = _correlation.GetFrameMetadata(frame.StreamId)
                    },
                    ct);
            }
        }
    }

    /// <summary>
    /// Binds managed reads and commands to this connection. They are served only on the session
    /// this client authenticated, for the managed run it was launched for and the slot it owns;
    /// without all of them every managed op is dropped.
    /// </summary>
    private void BindManagedReadTransport(IConnectionPool connectionPool, Guid sessionId)
    {
        _managedReadSession =
            _tunnelClientOptions.ManagedRunContext is { } run && run.Valid()
            && _tunnelClientOptions.ManagedConfiguration is IManagedConfigurationController controller
            && _autoTunnelSlot is { OwnsSlot: true } slot && slot.ClientInstanceId != Guid.Empty
            && _tunnelId is { } tunnelId && tunnelId != Guid.Empty
            && _licenseId is { } licenseId && licenseId != Guid.Empty
            && sessionId != Guid.Empty && sessionId == _authenticatedSessionId
            && _authenticatedProtocol is { } protocol
                ? new ManagedReadSession(sessionId, licenseId, tunnelId, protocol, slot, run, controller, connectionPool)
                : null;
    }

    /// <summary>
    /// True while the binding is still the one on this connection and session, and the uplink
    /// may carry an answer.
    /// </summary>
    private bool CurrentManagedRead(ManagedReadSession binding, IConnectionPool pool, Guid session)
        => ReferenceEquals(_managedReadSession, binding)
           && binding.Session == session
           && ReferenceEquals(binding.Pool, pool)
           && _managedUplinksReady;

    /// <summary>
    /// Sends a managed answer within what is left of the request's budget. One answer is in
    /// flight at a time: it becomes the reply tail the handlers check before taking new work.
    /// A failed or late send is logged and dropped.
    /// </summary>
    private async Task SendManagedAnswerAsync(
        ManagedReadSession binding,
        IConnectionPool pool,
        Guid session,
        ControlEnvelope request,
        ControlEnvelope answer,
        TimeProvider clock,
        long started,
        TimeSpan budget,
        CancellationToken ct)
    {
        var remaining = budget - clock.GetElapsedTime(started);
        if (remaining <= TimeSpan.Zero || !CurrentManagedRead(binding, pool, session))
        {
            return;
        }

        Task send;
        lock (_managedReadSendGate)
        {
            if (!_managedReadReplyTail.IsCompleted)
            {
                return;
            }
            send = _managedReadReplyTail = SendAsync();
        }
        await send.ConfigureAwait(false);

        async Task SendAsync()
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(remaining);
            try
            {
                var frame = TunnelFrameFactory.CreateTunnelControlFrame(session, answer);
                await pool.SendFrameAsync(frame.StreamId, frame, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                ConsoleHelper.WriteLine(
                    $"[CLIENT CONTROL] Could not send '{answer.Op}' for command {request.CommandId}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// A managed op whose payload names one property twice (ignoring case, as the envelope is
    /// bound) can be read two ways, so it is dropped unanswered rather than one value winning.
    /// </summary>
    private static bool HasAmbiguousManagedControl(TunnelFrame frame)
    {
        try
        {
            using var document = JsonDocument.Parse(frame.Payload);
            var root = document.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.EnumerateObject().Any(property =>
                    string.Equals(property.Name, "op", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ValueKind == JsonValueKind.String
                    && property.Value.GetString() is "configure" or "configuration-report"
                        or "configuration-read" or "configuration-read-report")
                && HasDuplicateProperty(root);
        }
        catch (JsonException)
        {
            // Unreadable payloads are left to the envelope reader, which reports them.
            return false;
        }

        static bool HasDuplicateProperty(JsonElement node)
        {
            if (node.ValueKind == JsonValueKind.Array)
            {
                return node.EnumerateArray().Any(HasDuplicateProperty);
            }
            if (node.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in node.EnumerateObject())
            {
                if (!names.Add(property.Name) || HasDuplicateProperty(property.Value))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
