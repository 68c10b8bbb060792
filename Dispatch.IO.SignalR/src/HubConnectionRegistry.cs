using System.Collections.Concurrent;

namespace Dispatch.IO.SignalR;

/// <summary>
/// Tracks which connections belong to which signed-in user.
/// </summary>
/// <remarks>
/// Needed only for <see cref="AckedSignalRGateway{TMessage}"/>. A broadcast gateway sends to a
/// <i>group</i>, and SignalR already keeps groups; a point-to-point send needs a connection id,
/// and a user can hold several at once (phone, laptop, a second tab).
///
/// Singleton. The connection lifecycle is the only writer; the acked gateway is the only reader.
/// </remarks>
public sealed class HubConnectionRegistry
{
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _byUser =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Round-robin cursor, not random on purpose: a command aimed at one barman that keeps landing
    /// on the same one of their three tabs looks like the other two are broken.
    /// </summary>
    private int _next;

    /// <summary>Serialises Add and Remove so an emptied set is never dropped while a connection joins it.</summary>
    private readonly object _gate = new();

    public void Add(string userId, string connectionId)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(connectionId)) return;

        // Held under the same gate as Remove, so a set being dropped as empty cannot receive a
        // connection that PickOne would then no longer see.
        lock (_gate)
        {
            var connections = _byUser.GetOrAdd(userId, _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal));
            connections.TryAdd(connectionId, 0);
        }
    }

    public void Remove(string userId, string connectionId)
    {
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(connectionId)) return;
        lock (_gate)
        {
            if (!_byUser.TryGetValue(userId, out var connections)) return;

            // byte values are unused; the inner dictionary acts as a concurrent set.
            connections.TryRemove(connectionId, out _);

            // Drop the empty dictionary as well, or this registry leaks one entry per user ever seen.
            if (connections.IsEmpty) _byUser.TryRemove(userId, out _);
        }
    }

    /// <summary>How many live connections a user has on this instance.</summary>
    public int CountFor(string userId)
    {
        return _byUser.TryGetValue(userId, out var connections) ? connections.Count : 0;
    }

    /// <summary>
    /// One of the user's connections, round-robin. Null when the user has none — in which case an
    /// acked delivery has nowhere to go and must fail, not fall back to a broadcast.
    /// </summary>
    public string? PickOne(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return null;
        if (!_byUser.TryGetValue(userId, out var connections)) return null;

        // A snapshot array keeps the index within bounds even if connections change concurrently.
        var ids = connections.Keys.ToArray();
        if (ids.Length == 0) return null;

        // The cast to uint keeps the index non-negative after the counter wraps past int.MaxValue.
        // The cursor is shared by all users, so per-user order is only roughly round-robin.
        return ids[(uint)Interlocked.Increment(ref _next) % (uint)ids.Length];
    }
}
