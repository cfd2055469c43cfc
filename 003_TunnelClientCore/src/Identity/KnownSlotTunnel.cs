namespace Tunnel.ClientCore.Identity;

/// <summary>
/// A tunnel id an auto-tunnel slot has remembered under one stored licence key.
/// </summary>
public sealed record KnownSlotTunnel(string Slot, Guid TunnelId, string LicenceKeyHash);
