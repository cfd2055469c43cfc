namespace Tunnel.ClientCore.Licensing;

/// <summary>
/// Shows a licence secret without revealing it: its first and last four characters only.
/// </summary>
public static class LicenseMask
{
    public static string Mask(string? secret)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            return "(none)";
        }

        var value = secret.Trim();
        return value.Length <= 12 ? new string('*', value.Length) : $"{value[..4]}…{value[^4..]}";
    }
}
