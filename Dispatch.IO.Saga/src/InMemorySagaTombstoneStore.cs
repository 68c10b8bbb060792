/*
 * Records a tombstone per saga name and correlation id as an expiry time: now plus the retention,
 * or one hour when none is given. A tombstone counts as existing only until that time.
 */
using System.Collections.Concurrent;

namespace Dispatch.IO.Saga;

/// <summary>Volatile in-process <see cref="ISagaTombstoneStore"/> with a fixed retention window.</summary>
internal sealed class InMemorySagaTombstoneStore : ISagaTombstoneStore
{
    private readonly ConcurrentDictionary<(string, string), DateTimeOffset> _expiries = new();
    private readonly TimeSpan _retention;

    public InMemorySagaTombstoneStore(TimeSpan? retention) => _retention = retention ?? TimeSpan.FromHours(1);

    public Task RecordAsync(string sagaName, string correlationId, CancellationToken ct)
    {
        // Recording the same pair again pushes its expiry out instead of adding a second entry.
        _expiries[(sagaName, correlationId)] = DateTimeOffset.UtcNow + _retention;
        return Task.CompletedTask;
    }

    public Task<bool> ExistsAsync(string sagaName, string correlationId, CancellationToken ct)
    {
        if (!_expiries.TryGetValue((sagaName, correlationId), out var expiresAt))
            return Task.FromResult(false);
        if (expiresAt > DateTimeOffset.UtcNow)
            return Task.FromResult(true);
        // Expired entries are removed only here, on the first lookup after they expire. Entries
        // that are never looked up again stay in the dictionary.
        _expiries.TryRemove((sagaName, correlationId), out _);
        return Task.FromResult(false);
    }
}
