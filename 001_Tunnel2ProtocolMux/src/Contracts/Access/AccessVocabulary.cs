namespace Tunnel2.Contracts.Access;

/// <summary>Shared words of the access API: machine names are lower-case DNS labels.</summary>
public static class AccessVocabulary
{
    public const int MaxNameLength = 63;

    /// <summary>1-63 lower-case letters, digits or hyphens, starting and ending with a letter or digit.</summary>
    public static bool IsMachineName(string? name) =>
        name is { Length: > 0 and <= MaxNameLength }
        && name.All(c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c == '-')
        && name[0] != '-' && name[^1] != '-';

    /// <summary>The form a machine name is stored and looked up under.</summary>
    public static string NormalizeName(string name)
    {
        var normalized = name.Trim().ToLowerInvariant();
        return IsMachineName(normalized) ? normalized : throw new ArgumentException("Invalid machine name.", nameof(name));
    }
}
