/*
 * Confirms one user-started tunnel launch with the server through a prepare step and then an apply
 * step, and turns the server's final answer into a desired tunnel state. ReconcileAsync is the
 * only entry point. It serialises callers on a one-slot gate and sends prepare once to learn the
 * intent version. It then sends apply carrying that version and passes the reply to Finish, which
 * checks the outcome and version fields before marking the launch complete. The command id, the
 * tunnel and license ids and the prepared version persist across calls, so a retry after a failure
 * reuses the same command; once complete, later calls return null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Tunnel.ClientCore.Exceptions;
using Tunnel2.TunnelServer.Infrastructure.Contracts.Controls;

namespace Tunnel.ClientCore.Handshake;

/// <summary>Coordinates the prepare/apply exchange of one explicit manual start.</summary>
public sealed class ExplicitManualStart
{
    /// <summary>
    /// One slot, so only one exchange runs at a time; a waiting caller then sees _completed and
    /// returns null.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Pinned by the first call that passes validation; later calls must present the same tunnel
    /// and license.
    /// </summary>
    private Guid? _tunnelId;
    private Guid? _licenseId;
    /// <summary>
    /// Set only from a successful prepare; once set, retries skip prepare and go straight to apply
    /// with this version.
    /// </summary>
    private long? _preparedVersion;
    /// <summary>
    /// Set only on a confirmed result or when the capability is missing; an exception leaves it
    /// false, so the caller can retry.
    /// </summary>
    private bool _completed;

    internal async Task<DesiredTunnelState?> ReconcileAsync(
        Guid tunnelId,
        Guid licenseId,
        string? licenseSecret,
        bool capabilityGranted,
        Func<ExplicitStartRequest, CancellationToken, Task<ExplicitStartResponse>> exchange,
        Action<string> notify,
        CancellationToken cancellationToken,
        bool notifyIfUnsupported = false)
    {
        // The wait is outside the try, so a cancelled wait never releases a slot it did not take.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_completed) { return null; }
            if (!capabilityGranted)
            {
                // Without the capability no exchange is possible; marking completion means the
                // notice is shown at most once.
                _completed = true;
                if (notifyIfUnsupported)
                {
                    notify("This server cannot confirm a manual start. " + "If the tunnel is stopped, use Start in the dashboard.");
                }

                return null;
            }

            if (tunnelId == Guid.Empty || licenseId == Guid.Empty || string.IsNullOrWhiteSpace(licenseSecret))
            {
                throw new HandshakeProtocolException("The server did not confirm the tunnel identity for this launch.");
            }

            if ((_tunnelId.HasValue && _tunnelId.Value != tunnelId)
                || (_licenseId.HasValue && _licenseId.Value != licenseId))
            {
                throw new HandshakeProtocolException("The tunnel identity changed while this launch was being confirmed.");
            }

            _tunnelId = tunnelId;
            _licenseId = licenseId;
            if (_preparedVersion is null)
            {
                var prepared = await exchange(MakeRequest("prepare", tunnelId, licenseSecret),
                    cancellationToken).ConfigureAwait(false);
                ValidateIdentity(prepared, tunnelId);
                // Any outcome other than prepared, such as superseded or refused, goes straight to
                // Finish; apply is not sent and _preparedVersion stays null.
                if (prepared.Outcome != "prepared")
                {
                    return Finish(prepared, tunnelId, notify);
                }

                // The negated pattern rejects null, zero and negative versions alike.
                if (prepared.ExpectedIntentVersion is not > 0)
                {
                    throw new HandshakeProtocolException("The server returned an invalid start confirmation.");
                }

                _preparedVersion = prepared.ExpectedIntentVersion;
            }

            var applied = await exchange(MakeRequest("apply", tunnelId, licenseSecret),
                cancellationToken).ConfigureAwait(false);
            ValidateIdentity(applied, tunnelId);
            // Unavailable is exempt because Finish throws ServerException for it anyway; any other
            // reply must echo the prepared version, so prepared 7 with a reply of 8 throws.
            if (applied.Outcome != "unavailable" && applied.ExpectedIntentVersion != _preparedVersion)
            {
                throw new HandshakeProtocolException("The server changed the version of this start command.");
            }

            return Finish(applied, tunnelId, notify);
        }
        finally
        {
            _ = _gate.Release();
        }
    }

    private void ValidateIdentity(ExplicitStartResponse? response, Guid tunnelId)
    {
        // The CommandId must be this instance's, tying the reply to this launch and not to another
        // command.
        if (response is null || response.CommandId != CommandId || response.TunnelId != tunnelId)
        {
            throw new HandshakeProtocolException("The server returned a start confirmation for another tunnel.");
        }
    }

    private DesiredTunnelState? Finish(ExplicitStartResponse response, Guid tunnelId,
        Action<string> notify)
    {
        // _completed stays false here, so the retry reuses the stored prepared version and the
        // same CommandId.
        if (response.Outcome == "unavailable")
        {
            throw new ServerException("The tunnel state is temporarily unavailable. Retrying this same launch.");
        }

        if (response.Outcome is not ("applied" or "superseded" or "refused") ||
            response.CurrentIntentVersion is not > 0 ||
            response.CurrentDesiredState is not ("running" or "stopped"))
        {
            throw new HandshakeProtocolException("The server did not confirm the current tunnel state.");
        }

        var currentVersion = response.CurrentIntentVersion.Value;
        // Applied and superseded need expected > 0, current >= expected, and expected equal to the
        // prepared version. Applied also needs expected < applied <= current: with prepared 7,
        // current 9 and applied 8 the reply passes, while applied 7 fails. Refused skips these
        // checks.
        if (response.Outcome is ("applied" or "superseded") &&
            (response.ExpectedIntentVersion is not > 0 ||
             currentVersion < response.ExpectedIntentVersion.Value ||
             (_preparedVersion.HasValue && response.ExpectedIntentVersion != _preparedVersion)) ||
            response.Outcome == "applied" &&
            (response.AppliedIntentVersion is not { } applied || applied <= 0 || applied > currentVersion ||
             applied <= response.ExpectedIntentVersion.GetValueOrDefault()))
        {
            throw new HandshakeProtocolException("The server did not confirm the current tunnel state.");
        }

        _completed = true;
        if (response.Outcome != "applied")
        {
            // Shown for superseded and refused, since the returned state is whatever the server
            // currently holds rather than this start.
            notify("The tunnel was changed elsewhere. To request another start, launch it again.");
        }

        return new DesiredTunnelState
        {
            TunnelId = tunnelId,
            DesiredState = response.CurrentDesiredState,
            IntentVersion = currentVersion
        };
    }

    /// <summary>
    /// Fixed for the instance's lifetime, so every prepare and apply of this launch carries the
    /// same id; version 7 GUIDs are time-ordered.
    /// </summary>
    public Guid CommandId { get; } = Guid.CreateVersion7();
    public Guid ClientInstanceId { get; } = Guid.NewGuid();

    /// <summary>
    /// The null-forgiving secret is safe to pass because ReconcileAsync rejects a blank secret
    /// before any request; ExpectedIntentVersion is sent only with apply.
    /// </summary>
    private ExplicitStartRequest MakeRequest(string action, Guid tunnelId, string? secret) => new()
    {
        Action = action,
        CommandId = CommandId,
        TunnelId = tunnelId,
        ClientInstanceId = ClientInstanceId,
        LicenseSecret = secret!,
        ExpectedIntentVersion = action == "apply" ? _preparedVersion : null
    };
}
