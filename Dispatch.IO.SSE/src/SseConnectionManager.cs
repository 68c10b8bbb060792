/*
 * Keeps this host's open SSE writers by connection id in a concurrent dictionary, and group
 * membership as sets of ids in a plain dictionary used only under a lock on itself. The proxies
 * from All, Group and User hold a function that picks the target writers again each time a send
 * starts, so they see later joins and disconnects. RemoveConnection also takes the id out of every
 * group, and a group whose last member leaves is deleted, so HasGroupConnections then returns
 * false.
 */
using System.Collections.Concurrent;

namespace Dispatch.IO.SSE;

/// <summary>
/// In-process registry of the open SSE connections of this host and their groups.
/// </summary>
public sealed class SseConnectionManager : ISseConnectionManager
{
    /// <summary>
    /// Adding an id that is already present replaces its writer.
    /// </summary>
    private readonly ConcurrentDictionary<string, SseClientWriter> _connections = new(StringComparer.Ordinal);
    private readonly Dictionary<string, HashSet<string>> _groups = new(StringComparer.Ordinal);

    /// <summary>Initializes a new instance of the <see cref="SseConnectionManager"/> class.</summary>
    public SseConnectionManager()
    {
        All = new Proxy(() => _connections.Values);
    }

    /// <inheritdoc />
    public ISseClientProxy All { get; }

    /// <inheritdoc />
    public void AddConnection(string connectionId, SseClientWriter writer) => _connections[connectionId] = writer;

    /// <inheritdoc />
    public void RemoveConnection(string connectionId)
    {
        _connections.TryRemove(connectionId, out _);
        lock (_groups)
        {
            // The snapshot lets emptied groups be removed while the loop runs.
            foreach (var (group, members) in _groups.ToList())
            {
                if (members.Remove(connectionId) && members.Count == 0)
                {
                    _groups.Remove(group);
                }
            }
        }
    }

    /// <inheritdoc />
    public void JoinGroup(string connectionId, string group)
    {
        lock (_groups)
        {
            if (!_groups.TryGetValue(group, out var members))
            {
                _groups[group] = members = new HashSet<string>(StringComparer.Ordinal);
            }

            members.Add(connectionId);
        }
    }

    /// <inheritdoc />
    public void LeaveGroup(string connectionId, string group)
    {
        lock (_groups)
        {
            if (_groups.TryGetValue(group, out var members) && members.Remove(connectionId) && members.Count == 0)
            {
                _groups.Remove(group);
            }
        }
    }

    /// <inheritdoc />
    public ISseClientProxy Group(string group) => new Proxy(() =>
    {
        string[] ids;
        lock (_groups)
        {
            // Ids are copied under the lock so the writers are looked up after it is released.
            ids = _groups.TryGetValue(group, out var members) ? [.. members] : [];
        }

        // A group may hold an id with no writer (joined but never added, or already removed); the
        // lookup yields null there and OfType drops it.
        return ids.Select(id => _connections.GetValueOrDefault(id)).OfType<SseClientWriter>();
    });

    /// <inheritdoc />
    public ISseClientProxy User(string userId) =>
        new Proxy(() => _connections.Values.Where(w => string.Equals(w.UserId, userId, StringComparison.Ordinal)));

    /// <inheritdoc />
    public bool HasGroupConnections(string group)
    {
        lock (_groups)
        {
            return _groups.ContainsKey(group);
        }
    }

    /// <inheritdoc />
    public IReadOnlyCollection<string> GetActiveGroups()
    {
        lock (_groups)
        {
            return [.. _groups.Keys];
        }
    }

    /// <summary>Sends to the writers chosen when the send starts.</summary>
    private sealed class Proxy(Func<IEnumerable<SseClientWriter>> targets) : ISseClientProxy
    {
        /// <summary>
        /// ToList starts every write before any finishes; one client's failure faults the combined
        /// task only after all writes end.
        /// </summary>
        public Task SendAsync(string method, ReadOnlyMemory<byte> payload, CancellationToken ct) =>
            Task.WhenAll(targets().ToList().Select(w => w.WriteEventAsync(method, payload, ct)));
    }
}
