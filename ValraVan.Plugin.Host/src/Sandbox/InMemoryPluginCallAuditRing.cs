using System.Collections.Concurrent;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// In-memory bounded ring of recent <see cref="PluginCallAuditEntry"/> per plugin.
/// Default capacity: 200 (~hours of normal traffic, MB of memory).
///
/// Oldest entries are evicted on overflow (FIFO). Reads return a snapshot
/// independent of further writes — the UI renders without holding any lock.
/// </summary>
public sealed class InMemoryPluginCallAuditRing : IPluginCallAuditRing
{
    public const int Capacity = 200;
    /// <summary>
    /// Case-insensitive keys, so "Foo" and "foo" share one buffer.
    /// </summary>
    private readonly ConcurrentDictionary<string, Buffer> _byPlugin = new(StringComparer.OrdinalIgnoreCase);

    public void Record(string pluginKey, PluginCallAuditEntry entry)
    {
        // Null or empty keys are dropped silently rather than creating a bucket.
        if (string.IsNullOrEmpty(pluginKey)) return;
        // Each buffer is created once per key and never removed, so memory grows with the number
        // of distinct keys, each capped at Capacity entries.
        var buf = _byPlugin.GetOrAdd(pluginKey, _ => new Buffer(Capacity));
        buf.Add(entry);
    }

    public IReadOnlyList<PluginCallAuditEntry> GetRecent(string pluginKey, int max = 50)
    {
        if (!_byPlugin.TryGetValue(pluginKey, out var buf))
            return Array.Empty<PluginCallAuditEntry>();
        return buf.Snapshot(max);
    }

    public PluginCallAuditSnapshot GetSnapshot(string pluginKey)
    {
        if (!_byPlugin.TryGetValue(pluginKey, out var buf))
            return new PluginCallAuditSnapshot(0, 0, null);
        return buf.Aggregate();
    }

    /// <summary>Ring-buffer internals — O(1) insertion, FIFO eviction.</summary>
    private sealed class Buffer
    {
        private readonly PluginCallAuditEntry[] _slots;
        private int _next;       // next write index
        private int _count;      // number of populated slots (caps at Capacity)
        private readonly object _gate = new();

        public Buffer(int capacity) => _slots = new PluginCallAuditEntry[capacity];

        public void Add(PluginCallAuditEntry entry)
        {
            lock (_gate)
            {
                _slots[_next] = entry;
                // Wraps to 0 after the last slot; with capacity 200, writing slot 199 sets _next
                // to 0 and the next Add overwrites the oldest entry.
                _next = (_next + 1) % _slots.Length;
                if (_count < _slots.Length) _count++;
            }
        }

        public IReadOnlyList<PluginCallAuditEntry> Snapshot(int max)
        {
            lock (_gate)
            {
                // A max of zero or less yields an empty list, as n is then at most zero.
                var n = Math.Min(max, _count);
                if (n == 0) return Array.Empty<PluginCallAuditEntry>();

                // Walk newest→oldest out of the ring. _next points at the NEXT
                // write, which means the just-completed entry sits at
                // ((_next - 1 + Length) % Length), then we step backwards.
                var result = new List<PluginCallAuditEntry>(n);
                // Example with capacity 200 and _next 0 after wrapping: the newest entry is slot
                // 199.
                var idx = (_next - 1 + _slots.Length) % _slots.Length;
                for (var i = 0; i < n; i++)
                {
                    if (_slots[idx] is { } e) result.Add(e);
                    idx = (idx - 1 + _slots.Length) % _slots.Length;
                }
                return result;
            }
        }

        public PluginCallAuditSnapshot Aggregate()
        {
            lock (_gate)
            {
                if (_count == 0) return new PluginCallAuditSnapshot(0, 0, null);
                var fails = 0;
                DateTime? last = null;
                // Scans slots 0.._count-1; once full this is every slot, so order does not matter
                // for counting failures or finding the latest timestamp.
                for (var i = 0; i < _count; i++)
                {
                    if (_slots[i] is not { } e) continue;
                    if (!e.Success) fails++;
                    if (last is null || e.TimestampUtc > last.Value)
                        last = e.TimestampUtc;
                }
                return new PluginCallAuditSnapshot(_count, fails, last);
            }
        }
    }
}
