/*
 * Public pair of authority and client id, both required at initialization.
 */
using Tunnel2.TunnelServer.Infrastructure.Contracts;

namespace Tunnel2.TunnelServer.Client.Common;

public sealed class AuthConfigResult
{
    public required string Authority { get; init; }
    public required string ClientId { get; init; }
}
