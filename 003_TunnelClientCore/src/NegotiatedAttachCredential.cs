using Tunnel.ClientCore.Exceptions;

namespace Tunnel.ClientCore;

/// <summary>
/// The attach credential a session negotiation hands out, good until it expires. An uplink is
/// never attached with a stale one: the next attempt negotiates afresh.
/// </summary>
public sealed record NegotiatedAttachCredential(string? Token, DateTimeOffset ExpiresAtUtc)
{
    public void EnsureFresh(DateTimeOffset nowUtc)
    {
        if (ExpiresAtUtc != default && ExpiresAtUtc <= nowUtc)
        {
            throw new AuthenticationException("The negotiated attach credential has expired.", retryable: true);
        }
    }
}
