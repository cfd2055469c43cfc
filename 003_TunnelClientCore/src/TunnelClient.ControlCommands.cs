/*
 * Processes remote control commands that arrive as relay frames, and runs a periodic health probe
 * that can force a reconnect. Each command passes through a chain of gates in a fixed order:
 * envelope parsing, managed read/configure handlers, an upstream-op filter, vocabulary validation,
 * scope, expiry, versioned-intent confirmation and finally a one-shot ledger. Every early
 * rejection after parsing sends an answer back over the same connection pool and session. The
 * health loop shares `_reconnectAttempts`, `_lastReconnectTime` and `_connectionFailedTcs` with
 * the reconnect logic, and faults that completion source to tear down a connection routed through
 * the wrong entry.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Tunnel.ClientCore.Degraded;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Telemetry;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel2.ProxyEntry.Client;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.Protocol.Mux;
using Tunnel2.TunnelServer.Client.Clients;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;
// ReSharper disable InconsistentNaming
namespace Tunnel.ClientCore;

/// <summary>
/// Core tunnel client that connects to ProxyEntryServer and forwards traffic to a single backend.
/// </summary>
public sealed partial class TunnelClient : IDisposable
{
    private async Task HandleControlCommandFrameAsync(
        TunnelFrame frame,
        IConnectionPool connectionPool,
        Guid sessionId,
        CancellationToken cancellationToken)
    {
        // Ambiguous frames are dropped before the envelope is even read, and this method sends no
        // answer for them.
        if (HasAmbiguousManagedControl(frame))
        {
            return;
        }

        if (!frame.TryReadControlEnvelope(out var cmd) || cmd is null)
        {
            ConsoleHelper.WriteLine("[CLIENT CONTROL] Unreadable control envelope - frame dropped");
            return;
        }

        // The managed handlers return true when they have taken the frame, which ends processing
        // here; otherwise the command falls through to the generic pipeline.
        if (await TryHandleManagedConfigurationReadAsync(cmd, frame, connectionPool, sessionId).ConfigureAwait(false))
        {
            return;
        }

        if (await TryHandleManagedConfigurationCommandAsync(cmd, connectionPool, sessionId, frame, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        // A null `Op` becomes an empty string, so the set lookup and the comparisons below never
        // see null; an empty op is left for `IsValid` to judge.
        var op = cmd.Op ?? string.Empty;
        if (ControlVocabulary.UpstreamOps.Contains(op))
        {
            // health.* / token.renew are produced BY the client: never answer or
            // execute one that arrives as a command.
            ConsoleHelper.WriteLine($"[CLIENT CONTROL] Ignoring upstream op '{op}' arriving as a command");
            return;
        }

        // From here on, every rejection reports state "running", whatever the op asked for.
        if (!ControlVocabulary.IsValid(cmd, out var rejection))
        {
            await AnswerControlAsync(connectionPool, sessionId, cmd,
                ControlDispatchOutcome.Rejected("running", rejection!)).ConfigureAwait(false);
            return;
        }

        if (!IsInControlScope(cmd, out var scopeRejection))
        {
            await AnswerControlAsync(connectionPool, sessionId, cmd,
                ControlDispatchOutcome.Rejected("running", scopeRejection!)).ConfigureAwait(false);
            return;
        }

        // Expiry is misuse-resistance, independent of the tunnel credential.
        if (IsControlCommandExpired(cmd, DateTimeOffset.UtcNow))
        {
            await AnswerControlAsync(connectionPool, sessionId, cmd,
                ControlDispatchOutcome.Rejected("running", ExpiredControlReason)).ConfigureAwait(false);
            return;
        }

        // start/stop/restart are VERSIONED INTENTS. When versioned intents are
        // granted, they execute only when the intent version is observed and
        // confirmed for the target state. Anything else is rejected as
        // stale-or-unconfirmed — never blind-applied.
        if (_versionedIntentGranted
            && (op == "start"
                || op == "stop"
                || op == "restart")
            && !await ObserveIntentVersionAsync(
                    cmd.TunnelId, cmd.LicenseId, cmd.IntentVersion,
                    op == "start" ? "running" : op == "stop" ? "stopped" : null,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            // The target state passed to the observation is "running" for start, "stopped" for
            // stop and null for restart. A false result from that observation lands here, with no
            // dispatch and no ledger entry.
            await AnswerControlAsync(connectionPool, sessionId, cmd,
                ControlDispatchOutcome.Rejected("running", "stale-or-unconfirmed-intent")).ConfigureAwait(false);
            return;
        }

        // The id is reserved with a null outcome before dispatch runs. A duplicate that arrives
        // before the outcome is stored below finds the key with a null value and is answered as
        // already in "running".
        if (_controlCommandLedger.TryAdd(cmd.CommandId, null))
        {
            RememberControlCommand(cmd.CommandId);
            var outcome = await DispatchControlCommandAsync(cmd);
            // The stored outcome lets later duplicates report the state this dispatch actually
            // reached.
            _controlCommandLedger[cmd.CommandId] = outcome;
            await AnswerControlAsync(connectionPool, sessionId, cmd, outcome);
        }
        else
        {
            // OneShot: an already-dispatched commandId is NEVER re-executed — not
            // on a duplicate delivery and not on a retry that raced a lost ACK.
            _controlCommandLedger.TryGetValue(cmd.CommandId, out var prior);
            // For example, a stop command that was dispatched and stored "stopped" answers a
            // redelivery with AlreadyInState("stopped") and does not run the stop again.
            await AnswerControlAsync(connectionPool, sessionId, cmd,
                ControlDispatchOutcome.AlreadyInState(prior?.State ?? "running"));
        }
    }

    /// <summary>
    /// Confirms a versioned intent with the supervisor before it executes: publishes the
    /// tunnel's intent version and waits, within the dispatch budget, for the dispatcher to
    /// accept it. No version, no dispatcher or no answer is unconfirmed.
    /// </summary>
    private async Task<bool> ObserveIntentVersionAsync(
        Guid tunnelId,
        Guid licenseId,
        long? intentVersion,
        string? desiredState,
        CancellationToken cancellationToken)
    {
        if (intentVersion is not { } version || _eventBus is null
            || _eventBus.GetSubscriberCount<IntentVersionSnapshot>() == 0)
        {
            return false;
        }

        var snapshot = new IntentVersionSnapshot
        {
            TunnelId = tunnelId,
            LicenseId = licenseId,
            IntentVersion = version,
            DesiredState = desiredState,
        };
        _eventBus.Publish(snapshot);
        try
        {
            return await snapshot.Observed.WaitAsync(MaxControlDispatchBudget, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    private async Task HealthCheckLoopAsync(CancellationToken ct)
    {
        // Without a client and a non-empty URL there is nothing to probe, so the loop never
        // starts.
        if (_healthCheckClient == null || string.IsNullOrEmpty(_publicHealthUrl))
        {
            ConsoleHelper.WriteLine("[HEALTH] Health check not initialized, skipping", ConsoleColor.Yellow);
            return;
        }

        ConsoleHelper.WriteLine("[HEALTH] Health check loop started (interval: 30s)", ConsoleColor.Cyan);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes before the probe, so the first check happens 30 seconds after
                // start. Cancellation during the delay or the probe surfaces as
                // OperationCanceledException and is caught below.
                await Task.Delay(TimeSpan.FromSeconds(30), ct);

                var result = await _healthCheckClient.CheckHealthAsync(_publicHealthUrl, ct);

                if (result.IsHealthy)
                {
                    ConsoleHelper.WriteLine("[HEALTH] Probe OK", ConsoleColor.DarkGray);
                }
                else if (result.IsSplitBrain)
                {
                    var errorType = result.ErrorType ?? "unknown";
                    var owner = result.OwnerEntryId ?? "unknown";

                    // Only "WrongEntry" leads to a reconnect. Any other split-brain error type is
                    // logged, and probing continues.
                    if (errorType == "WrongEntry")
                    {
                        ConsoleHelper.WriteLine($"[HEALTH] WARNING: Split-brain detected! X-Tunnel-Error: {errorType}, Owner: {owner}", ConsoleColor.Yellow);

                        // When the rate limit refuses, the loop keeps probing and can retry on a
                        // later tick.
                        if (!ShouldAttemptReconnect())
                        {
                            ConsoleHelper.WriteLine($"[HEALTH] Reconnect rate limit active. Attempts: {_reconnectAttempts}/5", ConsoleColor.Yellow);
                            continue;
                        }

                        ConsoleHelper.WriteLine("[HEALTH] Triggering reconnect to correct ProxyEntry...", ConsoleColor.Cyan);
                        // The time and count are recorded before the signal, so the next
                        // rate-limit check sees this attempt.
                        _lastReconnectTime = DateTime.UtcNow;
                        _reconnectAttempts++;

                        // A local copy keeps the null check and the call on the same instance.
                        // TrySetException does nothing if that source has already completed.
                        var connectionFailedTcs = _connectionFailedTcs;
                        connectionFailedTcs?.TrySetException(new System.IO.IOException($"Split-brain detected: owner={owner} (X-Tunnel-Error: WrongEntry)"));
                        // After signalling failure, this loop ends rather than probing a
                        // connection that is being torn down.
                        return;
                    }
                    else
                    {
                        ConsoleHelper.WriteLine($"[HEALTH] Probe returned split-brain: X-Tunnel-Error: {errorType} (no auto-reconnect)", ConsoleColor.Yellow);
                    }
                }
                else
                {
                    ConsoleHelper.WriteLine($"[HEALTH] Probe failed: {result.ErrorMessage ?? "unknown error"}", ConsoleColor.DarkGray);
                }
            }
        }
        catch (OperationCanceledException)
        {
            ConsoleHelper.WriteLine("[HEALTH] Health check loop stopped", ConsoleColor.DarkGray);
        }
    }
}

/// <summary>
/// Wraps a deferred asynchronous operation as a value that can be queued and executed later.
/// </summary>
internal record BackendTask(Func<Task> ExecuteAsync)
{
    public BackendTask() : this(() => Task.CompletedTask)
    {
    }

    public Guid StreamId { get; init; }

    /// <summary>1 = bulk (QoS.StreamPriority).</summary>
    public int Priority { get; init; }

    public DateTime EnqueuedAt { get; init; }
}
