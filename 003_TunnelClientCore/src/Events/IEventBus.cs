/*
 * Typed publish/subscribe contract over TunnelEvent subtypes with asynchronous handlers.
 */
namespace Tunnel.ClientCore.Events;

public interface IEventBus
{
    IDisposable Subscribe<T>(Func<T, Task> handler) where T : TunnelEvent;
    void Publish<T>(T @event) where T : TunnelEvent;
    int GetSubscriberCount<T>() where T : TunnelEvent;
}
