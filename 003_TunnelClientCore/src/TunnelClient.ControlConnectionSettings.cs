/*
 * Handles one inbound control frame for a session by decoding its envelope and passing it through
 * a chain of gates: upstream-op filter, validation, scope, expiry and duplicate check. A frame
 * that cannot be decoded, or that carries an upstream op, is only logged and gets no answer. Each
 * later gate that refuses the command answers the sender with a Rejected outcome and stops. A
 * command that passes is dispatched, its outcome is stored in the shared command ledger, and then
 * the answer is sent.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.Security;
using System.Net.Sockets;
using Tunnel2.ProxyEntry.Infrastructure.Contracts;
using Tunnel2.ProxyEntry.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Extensions;
using Nerdbank.Streams;
using System.Threading.Tasks;
using Tunnel.ClientCore.Events;
using Tunnel.ClientCore.Transport;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Degraded;
using Microsoft.Extensions.Logging;
using static Tunnel.ClientCore.ConsoleHelper;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

namespace Tunnel.ClientCore;

public sealed partial class TunnelClient : IDisposable
{
    private async Task ApplyControlConnectionSettingsAsync(
        IConnectionPool connectionPool,
        Guid sessionId,
        TunnelFrame frame,
        CancellationToken token)
    {
        // With no readable envelope there is nothing to answer against, so the frame is logged and
        // dropped.
        if (!TunnelFrameFactory.TryReadControlEnvelope(frame, out var envelope) || envelope is null)
        {
            ConsoleHelper.WriteLine("[CLIENT CONTROL] Unreadable control envelope - frame dropped");
            return;
        }

        // A null Op becomes an empty string so the vocabulary lookup and validation never see
        // null.
        var op = envelope.Op ?? string.Empty;
        // Ops from the upstream vocabulary are not commands, so they are dropped without a reply.
        if (ControlVocabulary.UpstreamOps.Contains(op))
        {
            ConsoleHelper.WriteLine($"[CLIENT CONTROL] Ignoring upstream op '{op}' arriving as a command");
            return;
        }

        if (!ControlVocabulary.IsValid(envelope, out var malformedReason))
        {
            await AnswerControlAsync(connectionPool, sessionId, envelope,
                ControlDispatchOutcome.Rejected("running", malformedReason!));
            return;
        }

        // A command never acts outside the ownership it carries.
        if (!IsInControlScope(envelope, out var scopeReason))
        {
            await AnswerControlAsync(connectionPool, sessionId, envelope,
                ControlDispatchOutcome.Rejected("running", scopeReason!));
            return;
        }

        // A command past its lifetime is refused with an operational
        // Expired, dispatching nothing.
        if (IsControlCommandExpired(envelope, DateTimeOffset.UtcNow))
        {
            await AnswerControlAsync(connectionPool, sessionId, envelope,
                ControlDispatchOutcome.Rejected("running", ExpiredControlReason));
            return;
        }

        // A commandId already fully dispatched does not run again.
        // The first-seen mark is taken atomically with the lookup so two
        // concurrent deliveries of one commandId agree on a single dispatcher.
        if (!_controlCommandLedger.TryAdd(envelope.CommandId, null))
        {
            // The winner stores a null placeholder until dispatch finishes, so a duplicate
            // arriving mid-dispatch finds null and reports "running".
            _controlCommandLedger.TryGetValue(envelope.CommandId, out var prior);
            await AnswerControlAsync(connectionPool, sessionId, envelope,
                ControlDispatchOutcome.AlreadyInState(prior?.State ?? "running"));
            return;
        }

        RememberControlCommand(envelope.CommandId);

        var outcome = await DispatchControlCommandAsync(envelope);
        // Replacing the placeholder lets later duplicates report this outcome's State instead of
        // "running".
        _controlCommandLedger[envelope.CommandId] = outcome;

        await AnswerControlAsync(connectionPool, sessionId, envelope, outcome);
    }
}
