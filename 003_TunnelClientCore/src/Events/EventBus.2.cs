using System.Collections.Concurrent;

namespace Tunnel.ClientCore.Events;

/// <summary>
/// Thread-safe, synchronous-publish, asynchronous-subscriber event bus.
/// </summary>
/// <remarks>
/// Publish is synchronous (never blocks or awaits). Subscribers are executed
/// asynchronously (via Task.Run) so they don't block the publisher. Exceptions
/// in subscriber code are isolated (caught and swallowed).
///
/// If publish is called before any subscribers, events are lost (fire-and-forget —
/// subscribe before operations that may emit events).
/// </remarks>
public sealed class EventBus : IEventBus
{
    private readonly ConcurrentDictionary<Type, ConcurrentBag<Delegate>> _subscriptions = new();

    /// <inheritdoc />
    public IDisposable Subscribe<T>(Func<T, Task> handler)
        where T : TunnelEvent
    {
        ArgumentNullException.ThrowIfNull(handler);

        var eventType = typeof(T);
        var subscribers = _subscriptions.GetOrAdd(eventType, _ => new ConcurrentBag<Delegate>());
        subscribers.Add(handler);

        return new Subscription(() => RemoveHandler(eventType, handler));
    }

    /// <inheritdoc />
    public void Publish<T>(T @event)
        where T : TunnelEvent
    {
        ArgumentNullException.ThrowIfNull(@event);

        var eventType = typeof(T);
        if (!_subscriptions.TryGetValue(eventType, out var subscribers))
        {
            return; // No subscribers — fire-and-forget, event lost
        }

        // Publish synchronously (fire async work to thread pool without awaiting)
        foreach (var subscriber in subscribers)
        {
            if (subscriber is Func<T, Task> typedHandler)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await typedHandler(@event);
                    }
                    catch
                    {
                        // Exception isolation: swallow subscriber exceptions.
                        // The Core must not crash.
                    }
                });
            }
        }
    }

    /// <inheritdoc />
    public int GetSubscriberCount<T>()
        where T : TunnelEvent
    {
        var eventType = typeof(T);
        if (!_subscriptions.TryGetValue(eventType, out var subscribers))
        {
            return 0;
        }

        return subscribers.Count;
    }

    private void RemoveHandler(Type eventType, Delegate handler)
    {
        if (_subscriptions.TryGetValue(eventType, out var subscribers))
        {
            // ConcurrentBag doesn't support remove; filter out by reference
            // (this is a bag that rarely shrinks, so the cost is acceptable)
            var remaining = new ConcurrentBag<Delegate>(
                subscribers.Where(h => h != handler));
            _subscriptions.TryUpdate(eventType, remaining, subscribers);
        }
    }

    /// <summary>
    /// A disposable subscription that removes the handler when disposed.
    /// </summary>
    private sealed class Subscription : IDisposable
    {
        private readonly Action _onDispose;
        private bool _disposed;

        public Subscription(Action onDispose)
        {
            _onDispose = onDispose;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _onDispose();
        }
    }
}
