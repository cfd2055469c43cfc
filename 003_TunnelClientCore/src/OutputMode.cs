namespace Tunnel.ClientCore;

/// <summary>
/// How a tunnel run talks to its terminal: <see cref="Human"/> writes its log (or the monitor) to the console;
/// <see cref="Plain"/> keeps stdout for the machine-readable lines (<c>XTUNNEL_PUBLIC_URL=…</c>) and sends the
/// log to stderr.
/// </summary>
public enum OutputMode
{
    Human,
    Plain
}
