using System;
using Spectre.Console;

namespace Tunnel.ClientApp.Commands.Settings;

// Parsing + validation for the shared `--tunnel-id <GUID>` CLI option.
// Extracted as a static helper so the parse rule can be unit-tested without
// instantiating the full Spectre.Console command chain.
//
// A licence may hold one or more tunnels, each with its own tunnel_id. Omitting
// `--tunnel-id` targets the licence's primary tunnel. Passing an explicit
// tunnel_id targets a specific tunnel and requires its GUID.
internal static class TunnelIdOption
{
    // Parses the raw, user-supplied CLI string into a Guid. Returns null when
    // the user did not pass --tunnel-id; that is a normal, non-error path.
    public static Guid? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        if (!Guid.TryParse(raw.Trim(), out var parsed))
        {
            throw new ArgumentException(
                $"--tunnel-id: '{raw}' is not a GUID. Pass the tunnel id issued for this licence, or omit the option to use the licence's primary tunnel.");
        }

        return parsed;
    }

    // Spectre `Settings.Validate()` hook. Surfaces parse failures as a
    // ValidationResult.Error rather than throwing.
    public static ValidationResult Validate(string? raw)
    {
        try
        {
            Parse(raw);
            return ValidationResult.Success();
        }
        catch (ArgumentException ex)
        {
            return ValidationResult.Error(ex.Message);
        }
    }

    // `--tunnel-id <GUID>` and `--force` are mutually exclusive. Combining them is ambiguous:
    //
    //   * `--tunnel-id` requests attach to a *specific* tunnel.
    //   * `--force` requests replace the *licence's existing* tunnel.
    //
    // Fail fast instead.
    public static ValidationResult ValidateCombination(string? rawTunnelId, bool force)
    {
        var parseResult = Validate(rawTunnelId);
        if (!parseResult.Successful)
        {
            return parseResult;
        }

        if (force && !string.IsNullOrWhiteSpace(rawTunnelId))
        {
            return ValidationResult.Error(
                "--force cannot be combined with --tunnel-id. "
                + "--force replaces the licence's existing tunnel; --tunnel-id attaches to a specific one. "
                + "Passing both would evict the tunnel you are trying to run alongside. "
                + "Drop --force to attach, or drop --tunnel-id to replace.");
        }

        return ValidationResult.Success();
    }
}
