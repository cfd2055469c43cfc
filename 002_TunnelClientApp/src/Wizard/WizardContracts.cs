/*
 * Choices and abstractions the wizard works with: menu answers as enums, a terminal wrapper for
 * keys, cursor and writes, and factories for a tunnel's monitor and service-mode views.
 */
using Tunnel.ClientApp.Hosting;

namespace Tunnel.ClientApp.Wizard;

internal enum BusyLicenseChoice { AnotherTunnel, Replace, Back }

internal enum LiveMonitorChoice { Enable, Disable, Back }

internal interface IServiceModeView : IDisposable
{
    void WriteLine(string line);
}

internal interface IWizardTerminal
{
    bool KeyAvailable { get; }

    ConsoleKeyInfo ReadKey();

    int CursorTop { get; }

    int WindowWidth { get; }

    void SetCursorPosition(int left, int top);

    void Write(string text);

    void WriteLine();
}

internal interface IWizardTunnelViews
{
    /// <summary>
    /// The clearScreen flag decides whether the monitor starts on a cleared screen; disposing the
    /// result closes it.
    /// </summary>
    IDisposable OpenMonitor(HostTunnel tunnel, bool clearScreen);

    IServiceModeView OpenServiceMode(HostTunnel tunnel);
}

internal enum MainMenuChoice
{
    StartHttp,
    StartTcp,
    Ssh,
    ActivateLicense,
    Exit
}

internal enum NoLicensesChoice { ActivateLicense, Exit }
