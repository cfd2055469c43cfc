namespace Tunnel.ClientCore.Supervision;

/// <summary>
/// A desired tunnel run state. <c>Unset</c> is the default.
/// </summary>
public enum TunnelDesiredState
{
  Unset = 0,
  Running = 1,
  Stopped = 2
}
