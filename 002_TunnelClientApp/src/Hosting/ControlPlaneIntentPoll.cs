using Tunnel.ClientCore;
using Tunnel.ClientCore.Handshake;
using Tunnel.ClientCore.Infrastructure;
using Tunnel.ClientCore.Supervision;
using Tunnel.ClientCore.Transport.Mux;
using Tunnel2.TunnelServer.Client;
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientApp.Hosting;

/// <summary>
/// The question <see cref="StoppedTunnelIntentPoller"/> asks about a stopped tunnel: an intent-only handshake on
/// a control-plane connection of its own, answered with the desired state the server stores for the tunnel.
/// </summary>
internal static class ControlPlaneIntentPoll
{
    public static Func<Guid, TimeSpan, CancellationToken, Task<IntentPollAnswer>> For(TunnelClientOptions options) =>
        async (tunnelId, bound, ct) =>
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(bound);
            try
            {
                var payload = HandshakePayloadFactory.CreateIntentPoll(HardwareThumbprintProvider.GetThumbprint(), options.Protocol);
                var response = await ControlPlaneConnectionFactory.ExchangeHandshakeAsync(options, payload, timeout.Token);
                var reader = new TunnelServerPayloadReader(null);
                if (response.Type == TunnelFrameType.GoAway)
                {
                    var code = reader.ReadGoAway(response.Payload).ErrorCode;
                    return new IntentPollAnswer(code switch
                    {
                        StreamErrorCode.QuotaExceeded => IntentPollOutcome.QuotaExceeded,
                        StreamErrorCode.UnsupportedProtocolVersion or StreamErrorCode.UnknownCapability => IntentPollOutcome.PermanentlyRefused,
                        _ => IntentPollOutcome.Refused
                    }, code.ToString());
                }

                var state = reader.ReadHandshakeResponse(response.Payload).DesiredTunnelStates?
                    .FirstOrDefault(s => s is not null && s.TunnelId == tunnelId);
                return state?.DesiredState switch
                {
                    "running" => new IntentPollAnswer(IntentPollOutcome.Running)
                    {
                        IntentVersion = state.IntentVersion,
                        VersionedIntentGranted = state.IntentVersion is > 0
                    },
                    "stopped" => new IntentPollAnswer(IntentPollOutcome.Stopped) { IntentVersion = state.IntentVersion },
                    _ => new IntentPollAnswer(IntentPollOutcome.NotStated)
                };
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                return new IntentPollAnswer(IntentPollOutcome.Unreachable, ex.Message);
            }
        };
}
