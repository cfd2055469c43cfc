namespace Tunnel2.TunnelServer.Infrastructure.Contracts;

/// <summary>
/// Licence tier the server assigns on registration.
/// </summary>
public enum ClientTier
{
    Free = 0,
    Personal = 1,
    Professional = 2,
    Business = 3
}
