/*
 * An HTTP tunnel's public URL must be one of its aliases: a handshake that answers with a URL
 * the tunnel does not own would send the operator to someone else's address.
 */
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Wire;

public static class PublicUrlAliasMatcher
{
    /// <summary>Only HTTP tunnels are published under a URL.</summary>
    public static bool ShouldValidate(SessionProtocol protocol) => protocol == SessionProtocol.Http;

    public static Result Check(string? publicUrl, IReadOnlyList<TunnelAlias>? aliases)
    {
        var values = (aliases ?? []).Where(alias => alias.Type == SessionProtocol.Http)
            .Select(alias => alias.Value).ToList();
        var matched = Uri.TryCreate(publicUrl, UriKind.Absolute, out var uri)
            && values.Any(value => string.Equals(value, uri.Authority, StringComparison.OrdinalIgnoreCase)
                                   || string.Equals(value, uri.Host, StringComparison.OrdinalIgnoreCase));
        return new Result(matched, publicUrl, values);
    }

    public sealed record Result(bool Matched, string? PublicUrl, IReadOnlyList<string> Aliases)
    {
        public string FormatError(string licenseId, string sessionId)
            => $"The server's public URL '{PublicUrl ?? "(none)"}' is not one of the tunnel's aliases " +
               $"[{string.Join(", ", Aliases)}] (licence {licenseId}, session {sessionId}).";
    }
}
