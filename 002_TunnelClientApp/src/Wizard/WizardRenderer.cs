using Spectre.Console;

namespace Tunnel.ClientApp.Wizard;

/// <summary>Renders a licence menu as a selection prompt.</summary>
internal sealed class WizardRenderer
{
    /// <summary>The chosen entry, or null when the menu is empty or the prompt was cancelled.</summary>
    public WizardLicenseMenuItem? RenderLicenseMenu(WizardLicenseMenu menu, IAnsiConsole console, CancellationToken ct)
    {
        if (menu.Items.Count == 0)
        {
            return null;
        }

        if (menu.Items.Count == 1)
        {
            return menu.Items[0];
        }

        var prompt = new SelectionPrompt<WizardLicenseMenuItem>()
            .Title("[cyan]" + Markup.Escape(menu.Title) + "[/]")
            .PageSize(WizardLayout.ResponsivePageSize(menu.Items.Count))
            .AddChoices(menu.Items)
            .UseConverter(item => item.Label);
        try
        {
            return prompt.ShowAsync(console, ct).GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }
}
