/*
 * Routes each published event to the handlers registered under its exact compile-time type,
 * because both sides key on typeof(T). A handler for a base type therefore never sees derived
 * events. An event published through a base-typed variable also misses subscribers of its runtime
 * type. Subscribe returns a disposable whose first Dispose removes that handler by rebuilding the
 * type's bag. Publish starts every matching handler on the thread pool and returns without
 * waiting, and any handler exception is caught and dropped.
 */
using System.Collections.Concurrent;

namespace Tunnel.ClientCore.Events;

/// <summary>
/// Simple type-safe event bus.
/// Thread-safe for all operations.
/// </summary>
/// <remarks>
/// If publish is called before any subscribers, events are lost (fire-and-forget —
/// subscribe before operations that may emit events).
/// </remarks>
public sealed class EventBus : IEventBus
{
	private readonly ConcurrentDictionary<Type, ConcurrentBag<Delegate>> _subscriptions = new();
	/// <summary>
	/// Taken by every add and every removal, so a bag is never rebuilt while another change to it
	/// is under way.
	/// </summary>
	private readonly object _gate = new();

	public IDisposable Subscribe<T>(Func<T, Task> handler) where T : TunnelEvent
	{
		ArgumentNullException.ThrowIfNull(handler);

		var eventType = typeof(T);
		// Adding the same delegate twice makes it run twice per Publish.
		lock (_gate)
		{
			_subscriptions.GetOrAdd(eventType, _ => []).Add(handler);
		}

		return new Subscription(() => RemoveHandler(eventType, handler));
	}

	public void Publish<T>(T @event) where T : TunnelEvent
	{
		ArgumentNullException.ThrowIfNull(@event);

		var eventType = typeof(T);
		if (!_subscriptions.TryGetValue(eventType, out var handlers))
		{
			return;
		}

		// Execute handlers concurrently — fire and observe.
		// Exceptions from individual handlers are swallowed so one bad subscriber
		// cannot prevent the others from running.
		foreach (var handler in handlers)
		{
			if (handler is Func<T, Task> typedHandler)
			{
#pragma warning disable ASYNC0001, AsyncFixer05 // fire-and-forget by design: observe each subscriber independently
				_ = Task.Run(async () =>
				{
					try { await typedHandler(@event); }
					catch { /* Swallow — we don't know who's responsible for handling this */ }
				});
#pragma warning restore ASYNC0001, AsyncFixer05
			}
		}
	}

	public int GetSubscriberCount<T>() where T : TunnelEvent
	{
		var eventType = typeof(T);
		return _subscriptions.TryGetValue(eventType, out var handlers) ? handlers.Count : 0;
	}

	private void RemoveHandler(Type eventType, Delegate handler)
	{
		lock (_gate)
		{
			if (!_subscriptions.TryGetValue(eventType, out var handlers))
			{
				return;
			}

			// Rebuild bag without the removed handler (bags don't support removal); only one
			// registration goes, so the same delegate subscribed twice stays subscribed once.
			var remaining = handlers.ToList();
			remaining.Remove(handler);
			var filtered = new ConcurrentBag<Delegate>(remaining);
			// Adds and removals hold the gate, so the bag read above is still current and the swap
			// cannot drop a handler added in the meantime.
			_ = _subscriptions.TryUpdate(eventType, filtered, handlers);
		}
	}

	private sealed class Subscription : IDisposable
	{
		private readonly Action _onDispose;
		/// <summary>
		/// Keeps a repeated Dispose from running the removal again.
		/// </summary>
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
