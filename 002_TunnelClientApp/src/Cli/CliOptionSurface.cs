using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Spectre.Console.Cli;
using Tunnel.ClientApp.Commands.Settings;

namespace Tunnel.ClientApp.Cli;

/// <summary>
/// The option surface the CLI actually declares, read from the command-settings the parser itself
/// binds. One source of truth: adding an option to TcpLikeCommandSettings puts it here and lets it
/// through the unknown-option rejection in the same change, with no second list to keep in step.
/// </summary>
internal static class CliOptionSurface
{
    // Spectre always registers these; they are not surfaced through the settings type.
    private static readonly string[] BuiltInLongOptions = ["help", "version"];

    /// <summary>
    /// Long options a command accepts, or null for a command with no settings type (no options, no
    /// rejection, no suggestion).
    /// </summary>
    public static IReadOnlyCollection<string>? LongOptionsFor(string? commandName)
    {
        if (commandName is null || !SettingsByCommand.TryGetValue(commandName, out var settingsType)) return null;

        var options = new HashSet<string>(BuiltInLongOptions, StringComparer.Ordinal);
        foreach (var property in settingsType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            var attribute = property.GetCustomAttribute<CommandOptionAttribute>();
            if (attribute is null) continue;
            foreach (var name in attribute.LongNames) options.Add(name);
        }

        return options;
    }

    /// <summary>
    /// Every command whose option surface may be checked. Commands absent here never have an
    /// unknown option rejected.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Type> SettingsByCommand =
        new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["http"] = typeof(HttpCommandSettings),
            ["tcp"] = typeof(TcpCommandSettings),
            ["ssh"] = typeof(SshCommandSettings),
            ["register"] = typeof(RegisterCommandSettings),
            ["reg"] = typeof(RegisterCommandSettings),
            ["start"] = typeof(StartCommandSettings),
            ["tunnels"] = typeof(TunnelsCommandSettings),
        };
}
