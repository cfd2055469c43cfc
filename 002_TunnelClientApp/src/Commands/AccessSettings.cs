using System.ComponentModel;
using Spectre.Console.Cli;
using Tunnel.ClientCore.Access;

namespace Tunnel.ClientApp.Commands;

/// <summary>Options shared by every <c>xtunnel access</c> command.</summary>
internal class AccessSettings : CommandSettings
{
    [CommandOption("--cabinet-url <URL>")]
    [Description("Account API URL (default: ZENLEZO_CABINET_URL or the production cabinet)")]
    public string? CabinetUrl { get; init; }

    public override Spectre.Console.ValidationResult Validate()
    {
        if (CabinetUrl is null) return Spectre.Console.ValidationResult.Success();
        try { AccessApiClient.ValidateBaseUri(CabinetUrl); }
        catch (ArgumentException) { return Spectre.Console.ValidationResult.Error("Invalid account API URL."); }
        return Spectre.Console.ValidationResult.Success();
    }
}
