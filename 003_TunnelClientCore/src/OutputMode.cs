namespace Tunnel.ClientCore;

/// <summary>
/// How a running tunnel reports to the terminal: the human console, or plain lines
/// (XTUNNEL_PUBLIC_URL=...) for scripts.
/// </summary>
public enum OutputMode
{
    Human,
    Plain
}
