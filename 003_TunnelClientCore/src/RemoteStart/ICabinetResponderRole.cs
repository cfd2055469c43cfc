namespace Tunnel.ClientCore.RemoteStart;

/// <summary>
/// The shared responder role. <see cref="TryHold"/> claims the role;
/// <see cref="Release"/> frees it.
/// </summary>
public interface ICabinetResponderRole
{
  /// <summary>True when the role is now held by this device.</summary>
  bool TryHold();

  /// <summary>Release the role.</summary>
  void Release();
}
