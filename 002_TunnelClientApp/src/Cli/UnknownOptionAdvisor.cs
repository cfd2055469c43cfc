using System;
using System.Collections.Generic;
using System.Linq;

namespace Tunnel.ClientApp.Cli;

/// <summary>
/// Finds an option the command line offers that the command does not accept, and — when it is close
/// to one it does accept — suggests that one. Both are needed: either alone leaves a user guessing.
/// </summary>
internal static class UnknownOptionAdvisor
{
    // Only a near miss is a typo. A distance bound stops unrelated options being suggested.
    private const int MaxSuggestionDistance = 2;
    private const int MinLengthForSuggestion = 3;

    /// <summary>
    /// First option token in <paramref name="args"/> ('--name' or '--name=value') that
    /// <paramref name="knownLongOptions"/> does not contain, or null. Scanning stops at the '--' that
    /// separates xtunnel's options from a command's own. A single-dash token is a short option or a
    /// number, not a long option, and is never judged unknown here.
    /// </summary>
    public static string? FindUnknown(IReadOnlyList<string> args, IReadOnlyCollection<string> knownLongOptions)
    {
        foreach (var arg in args)
        {
            if (arg == "--") break;
            if (!arg.StartsWith("--", StringComparison.Ordinal) || arg.Length <= 2) continue;

            var name = arg[2..].Split('=', 2)[0];
            if (name.Length > 0 && !knownLongOptions.Contains(name)) return name;
        }

        return null;
    }

    /// <summary>
    /// A known option the unknown one could have been meant as, or null when nothing is a near miss.
    /// Options are taken in ordinal order and ties go to the first, so the suggestion does not change
    /// between runs.
    /// </summary>
    public static string? Suggest(string unknown, IReadOnlyCollection<string> knownLongOptions)
    {
        if (unknown.Length < MinLengthForSuggestion) return null;

        string? best = null;
        var bestDistance = int.MaxValue;
        foreach (var name in knownLongOptions.OrderBy(name => name, StringComparer.Ordinal))
        {
            var distance = EditDistance(unknown, name);
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = name;
            }
        }

        return bestDistance <= MaxSuggestionDistance ? best : null;
    }

    public static string BuildMessage(string unknown, string commandName, IReadOnlyCollection<string> knownLongOptions)
    {
        var suggestion = Suggest(unknown, knownLongOptions);
        var message = $"Unknown option --{unknown}.\n";
        if (suggestion is not null) message += $"\nDid you mean --{suggestion}?\n";

        message += $"\nOptions that are not recognised are now rejected. They used to be accepted and\n"
            + $"silently ignored, which meant a mistyped flag looked exactly like a working one —\n"
            + $"including --allow, where the tunnel stayed open to everyone.\n"
            + $"\nRun `xtunnel {commandName} --help` for the options this command accepts.";

        return message;
    }

    /// <summary>
    /// Levenshtein distance, two rolling rows.
    /// </summary>
    private static int EditDistance(string left, string right)
    {
        var previous = new int[right.Length + 1];
        var current = new int[right.Length + 1];
        for (var j = 0; j <= right.Length; j++) previous[j] = j;

        for (var i = 1; i <= left.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= right.Length; j++)
            {
                var cost = left[i - 1] == right[j - 1] ? 0 : 1;
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + cost);
            }

            (previous, current) = (current, previous);
        }

        return previous[right.Length];
    }
}
