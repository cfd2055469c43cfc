namespace Tunnel.ClientCore.Reconnect;

/// <summary>
/// A source of platform "the machine woke up" signals.
/// </summary>
public interface IWakeSignalSource : IDisposable
{
  /// <summary>Raised when the OS signals the machine woke from sleep.</summary>
  event Action? OnWakeUp;

  /// <summary>Start observing the OS signal.</summary>
  void Start();

  /// <summary>Stop observing.</summary>
  void Stop();
}
