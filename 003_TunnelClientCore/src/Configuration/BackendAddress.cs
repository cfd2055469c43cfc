/*
 * Turns a backend target into a host and port by trying, in order: an absolute http or https URI,
 * a host with a trailing port suffix, and, for TCP only, a bare host with a separately supplied
 * port. Any other input throws FormatException. IsParseable reports the same decision as a
 * boolean.
 */
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel.ClientCore.Configuration;

/// <summary>
/// Interprets a backend target as a host and port.
/// </summary>
public static class BackendAddress
{
    /// <summary>
    /// Splits a backend endpoint into host and port.
    /// </summary>
    /// <exception cref="FormatException">The value names none of the accepted endpoint forms.</exception>
    public static (string Host, int Port) Parse(
        string target,
        SessionProtocol protocol,
        int? tcpPortOverride = null)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            throw new FormatException("Backend target is empty.");
        }

        // The blank check also catches null, so Parse reports null as a FormatException too.
        target = target.Trim();

        if (Uri.TryCreate(target, UriKind.Absolute, out var httpUri) &&
            (httpUri.Scheme == Uri.UriSchemeHttp || httpUri.Scheme == Uri.UriSchemeHttps))
        {
            var port = httpUri.IsDefaultPort
                ? httpUri.Scheme == Uri.UriSchemeHttps ? 443 : 80
                : httpUri.Port;
            return (httpUri.Host, port);
        }

        // The last colon splits the target: "db:5432" gives ("db", 5432). A separator at index 0
        // (no host), a trailing colon, or a port outside 1–65535 falls through, and so does an
        // unbracketed IPv6 address such as "fe80::1" when TCP supplies its port separately.
        var separator = target.LastIndexOf(':');
        var separatePort = protocol == SessionProtocol.Tcp && tcpPortOverride is > 0 and <= 65535;
        if (separator > 0 &&
            separator < target.Length - 1 &&
            !(separatePort && target[0] != '[' && target.IndexOf(':') != separator) &&
            int.TryParse(target.AsSpan(separator + 1), out var explicitPort) &&
            explicitPort > 0 && explicitPort <= 65535)
        {
            return (target[..separator], explicitPort);
        }

        // For example, "db" with Tcp and override 5432 gives ("db", 5432).
        if (protocol == SessionProtocol.Tcp && tcpPortOverride is > 0 and <= 65535)
        {
            return (target, tcpPortOverride.Value);
        }

        throw new FormatException(
            $"Backend '{target}' is not parseable. Use 'http://host:port', 'host:port', " +
            "or (TCP) 'host' with an explicit port.");
    }

    /// <summary>
    /// Reports whether <see cref="Parse"/> would accept the value.
    /// </summary>
    public static bool IsParseable(
        string target,
        SessionProtocol protocol,
        int? tcpPortOverride = null)
    {
        try
        {
            // Only FormatException is mapped to false, and Parse raises that for every rejected
            // input.
            Parse(target, protocol, tcpPortOverride);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
