/*
 * Keeps in-process change callbacks keyed by pattern and passes each change to those whose pattern
 * matches. Subscribe and handle disposal change the shared dictionary under the write lock. Notify
 * takes only a read lock to copy the matching callbacks, then invokes them with no lock held. A
 * pattern is either an exact key or a prefix ending in '*'. The store and the operations class
 * share one instance, so writes made through the store and, when enabled, keyspace events from
 * Redis reach the same callbacks.
 */
using ValraVan.Configuration.Abstractions;

namespace ValraVan.Configuration.Redis;

/// <summary>
///     Manages configuration subscriptions and notifications.
/// </summary>
internal sealed class ConfigurationSubscriptionRegistry : IDisposable
{
    /// <summary>
    /// Maps pattern text to callbacks. The same delegate may appear more than once in a list,
    /// because each Subscribe call adds one more entry.
    /// </summary>
    private readonly Dictionary<string, List<Action<ConfigurationChangeEvent>>> _subscribers = new();
    /// <summary>
    /// NoRecursion means a thread holding this lock cannot enter it again; Notify avoids that by
    /// calling subscribers only after the read lock is released.
    /// </summary>
    private readonly ReaderWriterLockSlim _subscriberLock = new(LockRecursionPolicy.NoRecursion);

    /// <summary>
    ///     Subscribes to configuration changes matching the specified key pattern.
    /// </summary>
    public IDisposable Subscribe(string keyPattern, Action<ConfigurationChangeEvent> onChange)
    {
        if (string.IsNullOrEmpty(keyPattern))
        {
            throw new ArgumentException("Key pattern cannot be empty", nameof(keyPattern));
        }

        _subscriberLock.EnterWriteLock();
        try
        {
            // A list is created on first use and removed when it becomes empty, so no pattern
            // keeps an empty list in the dictionary.
            if (!_subscribers.TryGetValue(keyPattern, out var subscribers))
            {
                subscribers = [];
                _subscribers[keyPattern] = subscribers;
            }

            subscribers.Add(onChange);

            // The handle captures the pattern and the delegate, and disposing it removes one
            // matching occurrence, so two Subscribe calls with the same delegate need two handle
            // disposals. Disposing a handle after Clear finds nothing and does nothing; disposing
            // it after the registry is disposed throws ObjectDisposedException from the lock.
            return new SubscriptionHandle(() =>
            {
                _subscriberLock.EnterWriteLock();
                try
                {
                    if (_subscribers.TryGetValue(keyPattern, out var subscribers))
                    {
                        subscribers.Remove(onChange);
                        if (subscribers.Count == 0)
                        {
                            _subscribers.Remove(keyPattern);
                        }
                    }
                }
                finally
                {
                    _subscriberLock.ExitWriteLock();
                }
            });
        }
        finally
        {
            _subscriberLock.ExitWriteLock();
        }
    }

    /// <summary>
    ///     Notifies subscribers of a configuration change.
    /// </summary>
    public void Notify(string key, string? newValue, ConfigurationChangeType changeType)
    {
        var changeEvent = new ConfigurationChangeEvent
        {
            Key = key,
            NewValue = newValue,
            ChangeType = changeType,
            Timestamp = DateTimeOffset.UtcNow
        };

        _subscriberLock.EnterReadLock();
        List<Action<ConfigurationChangeEvent>> matchedSubscribers;
        try
        {
            // ToList takes a snapshot while the read lock is held, so callbacks can subscribe or
            // unsubscribe without running into the lock. A callback registered under two patterns
            // that both match, such as "db:*" and "db:host" for key "db:host", is called twice.
            matchedSubscribers = _subscribers
                .Where(s => MatchesPattern(key, s.Key))
                .SelectMany(s => s.Value)
                .ToList();
        }
        finally
        {
            _subscriberLock.ExitReadLock();
        }

        // Notify outside the lock to prevent deadlocks
        foreach (var subscriber in matchedSubscribers)
        {
            try
            {
                // Every callback receives the same event instance, whose timestamp is set once
                // before matching.
                subscriber(changeEvent);
            }
            catch
            {
                // Don't let subscriber exceptions break the notification loop
            }
        }
    }

    /// <summary>
    ///     Checks if a key matches a pattern.
    ///     Pattern matches if it exactly equals the key or if it ends with '*' and the key starts with the prefix.
    /// </summary>
    private static bool MatchesPattern(string key, string pattern)
    {
        if (pattern == key)
        {
            return true;
        }

        // Only a trailing '*' is special: "app:*" gives prefix "app:" and matches "app:x", "*"
        // gives an empty prefix and matches every key, and "a*b" matches only the literal key
        // "a*b".
        if (pattern.EndsWith('*'))
        {
            var prefix = pattern[..^1];
            return key.StartsWith(prefix, StringComparison.Ordinal);
        }

        return false;
    }

    /// <summary>
    ///     Clears all subscriptions.
    /// </summary>
    public void Clear()
    {
        _subscriberLock.EnterWriteLock();
        try
        {
            _subscribers.Clear();
        }
        finally
        {
            _subscriberLock.ExitWriteLock();
        }
    }

    public void Dispose()
    {
        // Clear runs before the lock is disposed because Clear itself takes the lock.
        Clear();
        _subscriberLock.Dispose();
    }

    private sealed class SubscriptionHandle : IDisposable
    {
        private readonly Action _unsubscribe;

        public SubscriptionHandle(Action unsubscribe) => _unsubscribe = unsubscribe;

        public void Dispose() => _unsubscribe();
    }
}
