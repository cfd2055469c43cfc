namespace Tunnel.ClientApp.Wizard;

/// <summary>Sizes the wizard's prompts to the terminal.</summary>
internal static class WizardLayout
{
    /// <summary>As many rows as the window leaves room for, never fewer than <paramref name="minimum"/> (and at least 3).</summary>
    public static int ResponsivePageSize(int minimum)
    {
        int height;
        try
        {
            height = Console.WindowHeight;
        }
        catch (IOException)
        {
            height = 0;
        }

        return Math.Max(Math.Max(minimum, 3), height - 6);
    }
}
