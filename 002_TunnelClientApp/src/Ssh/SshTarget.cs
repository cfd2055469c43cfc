using System.Diagnostics.CodeAnalysis;
using Tunnel2.Contracts.Access;

namespace Tunnel.ClientApp.Ssh;

/// <summary>An account SSH target, <c>user@machine</c>; the machine is an account machine name.</summary>
internal sealed record SshTarget(string User, string Machine)
{
    public static bool TryParse(string? value, [NotNullWhen(true)] out SshTarget? target)
    {
        target = null;
        var at = value?.IndexOf('@') ?? -1;
        if (at <= 0 || value!.IndexOf('@', at + 1) >= 0) return false;
        var user = value[..at];
        var machine = value[(at + 1)..].ToLowerInvariant();
        if (user.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)) || !AccessVocabulary.IsMachineName(machine)) return false;
        target = new SshTarget(user, machine);
        return true;
    }
}
