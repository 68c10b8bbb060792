/*
 * Keeps an array of weak references to event handlers for each message type, inside a concurrent
 * dictionary. Subscribe appends to the array, GetSubscribers returns the handlers still alive, and
 * disposing the returned token removes its own reference. Every change builds a new array and
 * stores it through AddOrUpdate, so a reader iterating an array it has already fetched never sees
 * that array change. A handler referenced only by this registry can be garbage collected, and it
 * then drops out of the results without any call.
 */
using System.Collections.Concurrent;

namespace Dispatch;

/// <summary>
/// Thread-safe registry for broadcast event subscriptions.
/// Uses weak references to allow garbage collection of handlers without explicit unsubscription.
/// </summary>
public sealed class SubscriptionRegistry : ISubscriptionRegistry
{
    /// <summary>
    /// These arrays are never modified in place; each update stores a freshly built array in place
    /// of the old one.
    /// </summary>
    private readonly ConcurrentDictionary<Type, WeakReference<object>[]> _subscribers = new();

    public SubscriptionRegistry()
    {
    }

    /// <summary>
    /// Subscribes <paramref name="handler" /> to messages of type <typeparamref name="TMessage" />.
    /// Disposing the returned token removes the subscription.
    /// </summary>
    public IDisposable Subscribe<TMessage>(IEventHandler<TMessage> handler)
        where TMessage : class
    {
        ArgumentNullException.ThrowIfNull(handler);

        // The token keeps this exact WeakReference, so Unsubscribe matches it by reference and
        // removes only this entry, even when the same handler is subscribed twice.
        var weakRef = new WeakReference<object>(handler);

        _subscribers.AddOrUpdate(
            typeof(TMessage),
            (_, wr) => new[] { wr },
            (_, existing, wr) =>
            {
                // Copy-on-write append: with 2 existing entries, a new 3-slot array is built.
                // AddOrUpdate may run this delegate more than once under contention, which is
                // harmless because it has no side effects.
                var newArray = new WeakReference<object>[existing.Length + 1];
                existing.CopyTo(newArray, 0);
                newArray[existing.Length] = wr;
                return newArray;
            },
            weakRef);

        return new Subscription(this, typeof(TMessage), weakRef);
    }

    public IReadOnlyList<IEventHandler<TMessage>> GetSubscribers<TMessage>()
        where TMessage : class
    {
        if (!_subscribers.TryGetValue(typeof(TMessage), out var weakRefs))
        {
            return Array.Empty<IEventHandler<TMessage>>();
        }

        // The list is created only when a live handler is found, so a type with no live handlers
        // returns the shared empty array.
        List<IEventHandler<TMessage>>? alive = null;
        var deadCount = 0;

        foreach (var weakRef in weakRefs)
        {
            if (weakRef.TryGetTarget(out var handler))
            {
                alive ??= [];

                alive.Add((IEventHandler<TMessage>)handler);
            }
            else
            {
                deadCount++;
            }
        }

        // Compact lazily when more than half the slots are dead.
        // AddOrUpdate ensures atomicity with concurrent Subscribe/Unsubscribe.
        if (deadCount > 0 && deadCount * 2 >= weakRefs.Length)
        {
            // Example: 2 dead entries out of 4 gives 4 >= 4, so compaction runs; 1 dead out of 4
            // does not. The update delegate checks liveness again on the dictionary's current
            // array rather than on this snapshot, because other threads may have replaced it.
            _subscribers.AddOrUpdate(
                typeof(TMessage),
                (_, _) => Array.Empty<WeakReference<object>>(), // No subscribers for this type; mark inactive
                (_, existing, _) =>
                {
                    // Reconstruct the array from current state, discarding dead refs
                    var alive2 = new List<WeakReference<object>>(existing.Length);
                    foreach (var wr in existing)
                    {
                        if (wr.TryGetTarget(out _))

                        {
                            alive2.Add(wr);
                        }
                    }

                    return alive2.ToArray();
                },
                (object?)null);
        }

        return alive ?? (IReadOnlyList<IEventHandler<TMessage>>)Array.Empty<IEventHandler<TMessage>>();
    }

    private sealed class Subscription(SubscriptionRegistry registry, Type messageType, WeakReference<object> weakRef)
        : IDisposable
    {
        private SubscriptionRegistry? _registry = registry;
        private readonly Type _messageType = messageType;
        private readonly WeakReference<object> _weakRef = weakRef;

        /// <summary>
        /// Interlocked.Exchange clears the registry reference, so only the first Dispose call
        /// unsubscribes; repeated or concurrent calls do nothing.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _registry, null)?.Unsubscribe(_messageType, _weakRef);
    }

    /// <summary>
    /// Rebuilds the type's array without the given reference and without any dead references. If
    /// the type is missing, an empty array is stored.
    /// </summary>
    private void Unsubscribe(Type messageType, WeakReference<object> weakRef) =>
        _subscribers.AddOrUpdate(
            messageType,
            (_, _) => Array.Empty<WeakReference<object>>(), // Type no longer has subscribers
            (key, existing, target) =>
            {
                var alive = new List<WeakReference<object>>(existing.Length);
                foreach (var wr in existing)
                {
                    if (!ReferenceEquals(wr, target) && wr.TryGetTarget(out _))
                    {
                        alive.Add(wr);
                    }
                }

                return alive.ToArray();
            },
            weakRef);
}
