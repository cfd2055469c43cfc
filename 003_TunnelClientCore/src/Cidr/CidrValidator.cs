using System.Net;
using System.Net.Sockets;

namespace Tunnel.ClientCore.Cidr;

/// <summary>
/// Checks edge IP allowlist entries (<c>--allow</c>): each must be an IPv4 or IPv6 address with a prefix
/// length that fits it, e.g. <c>203.0.113.0/24</c> or <c>2001:db8::/32</c>. Blank entries are skipped.
/// </summary>
public static class CidrValidator
{
    public static CidrParseResult Parse(IReadOnlyList<string>? entries)
    {
        var cidrs = new List<string>();
        var invalid = new List<string>();
        foreach (var raw in entries ?? [])
        {
            var entry = raw?.Trim();
            if (string.IsNullOrEmpty(entry))
                continue;
            (IsCidr(entry) ? cidrs : invalid).Add(entry);
        }

        return new CidrParseResult(cidrs, invalid);
    }

    private static bool IsCidr(string entry)
    {
        var slash = entry.IndexOf('/');
        if (slash <= 0 || !IPAddress.TryParse(entry[..slash], out var address))
            return false;

        // IPAddress also reads shorthand such as "10" or "10.1"; a CIDR spells out all four octets.
        if (address.AddressFamily == AddressFamily.InterNetwork && entry[..slash].Count(c => c == '.') != 3)
            return false;

        var maxPrefix = address.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32;
        var prefix = entry[(slash + 1)..];
        return prefix.Length > 0 && prefix.All(char.IsAsciiDigit)
               && int.TryParse(prefix, out var length) && length <= maxPrefix;
    }
}
