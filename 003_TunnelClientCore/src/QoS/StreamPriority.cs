namespace Tunnel.ClientCore.QoS;

/// <summary>
/// Queue priority classes (Control, Interactive, Bulk).
/// </summary>
public enum StreamPriority
{
    /// <summary>Control frames - 10x weight.</summary>
    Control = 10,

    /// <summary>Interactive traffic - 5x weight.</summary>
    Interactive = 5,

    /// <summary>Bulk transfers - 1x weight.</summary>
    Bulk = 1
}
