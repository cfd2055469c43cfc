namespace Tunnel.ClientCore.Access;

/// <summary>The access API call a refusal came from; the app words its message by it.</summary>
public enum AccessOperation
{
    Link,
    Register,
    AuthConfiguration,
    ListServices,
    ResolveService,
    Connect,
    PrepareProxy,
    AgentConnection
}
