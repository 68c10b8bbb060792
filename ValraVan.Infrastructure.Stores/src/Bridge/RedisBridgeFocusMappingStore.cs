using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions.Bridge;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Bridge;

/// <summary>
/// Redis-backed bridge focus mapping store.
/// Stores "focusKey → cursorAgentId" pairs per physical agent in Redis.
///
/// Redis structure:
///   Key:   bridge:focus-map:{physicalAgentId}:{focusKey}
///   Value: cursorAgentId (virtual agent GUID)
///
/// TTL: 5 minutes, refreshed on every Set.
/// Design rationale: sessions are user-activity bound. Idle > 5 min means the
/// user is not in an active conversation context — reclaim the virtual cursor.
///
/// RemoveByAgentAsync: pattern-scans by prefix to clean up all handle mappings
/// for a given physical agent and returns the freed mappings.
/// SweepOrphansAsync: scans all mapping keys and removes those whose physical
/// agent is not in the given set of active agents.
/// </summary>
public sealed class RedisBridgeFocusMappingStore : IBridgeFocusMappingStore
{
    private const string Prefix = "bridge:focus-map:";
    private static readonly TimeSpan DefaultTtl = TimeSpan.FromMinutes(5);
    private readonly IConnectionMultiplexer _redis;

    public RedisBridgeFocusMappingStore(IConnectionMultiplexer redis)
    {
        _redis = redis;
    }

    public async Task<string?> GetAsync(string physicalAgentId, string focusKey, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        var value = await db.StringGetAsync(Key(physicalAgentId, focusKey));
        // A missing key and an empty stored value both come back as null.
        return value.IsNullOrEmpty ? null : (string?)value;
    }

    public Task SetAsync(string physicalAgentId, string focusKey, string cursorAgentId, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        // Each Set resets the TTL to five minutes, so a mapping disappears after five minutes
        // without a write, not five minutes without a read.
        return db.StringSetAsync(Key(physicalAgentId, focusKey), cursorAgentId, DefaultTtl);
    }

    public Task RemoveAsync(string physicalAgentId, string focusKey, CancellationToken ct = default)
    {
        var db = _redis.GetDatabase();
        return db.KeyDeleteAsync(Key(physicalAgentId, focusKey));
    }

    public async Task<IReadOnlyList<(string FocusKey, string CursorAgentId)>> RemoveByAgentAsync(
        string physicalAgentId,
        CancellationToken ct = default)
    {
        var prefix = Prefix + physicalAgentId + ":";
        var pattern = prefix + "*";
        var freed = new List<(string, string)>();
        var db = _redis.GetDatabase();

        foreach (var endpoint in _redis.GetEndPoints())
        {
            var server = _redis.GetServer(endpoint);
            // Replicas are skipped because a key deleted on a primary is removed from its replicas
            // too, and scanning them would only list the same keys again. Disconnected servers are
            // skipped rather than treated as errors.
            if (!server.IsConnected || server.IsReplica) continue;

            // KeysAsync pages through keys by cursor, 100 at a time, rather than blocking the
            // server with one large command. Cancellation is only checked between pages and keys.
            await foreach (var key in server.KeysAsync(pattern: pattern, pageSize: 100).WithCancellation(ct))
            {
                var keyStr = (string)key!;
                // The glob pattern treats characters such as '*', '?' or '[' in the agent id as
                // wildcards, so an exact ordinal prefix check drops keys that belong to other
                // agents.
                if (!keyStr.StartsWith(prefix, StringComparison.Ordinal)) continue;

                var value = await db.StringGetAsync(key);
                // A mapping counts as freed only if this call deleted it, so a key that expires or
                // is removed between the read and the delete is never reported twice.
                if (await db.KeyDeleteAsync(key) && !value.IsNullOrEmpty)
                {
                    // The focus key is everything after the prefix and may itself contain colons.
                    var focusKey = keyStr[prefix.Length..];
                    freed.Add((focusKey, (string)value!));
                }
            }
        }

        return freed;
    }

    public async Task<int> SweepOrphansAsync(IReadOnlySet<string> activeAgentIds, CancellationToken ct = default)
    {
        var removed = 0;
        var db = _redis.GetDatabase();

        foreach (var endpoint in _redis.GetEndPoints())
        {
            var server = _redis.GetServer(endpoint);
            if (!server.IsConnected || server.IsReplica) continue;

            await foreach (var key in server.KeysAsync(pattern: Prefix + "*", pageSize: 100).WithCancellation(ct))
            {
                // Key format: bridge:focus-map:{physicalAgentId}:{focusKey}
                var keyStr = (string)key!;
                // Every key returned here starts with Prefix because of the scan pattern, so
                // slicing off Prefix.Length always leaves the agent/focus part.
                var suffix = keyStr[Prefix.Length..];
                var firstColon = suffix.IndexOf(':');
                // Keys with no colon, or with an empty agent id, are left alone because no owning
                // agent can be read from them.
                if (firstColon <= 0) continue;

                // The agent id ends at the first colon, so this only works while agent ids contain
                // no ':'.
                var physAgentId = suffix[..firstColon];
                if (activeAgentIds.Contains(physAgentId)) continue;

                if (await db.KeyDeleteAsync(key))
                    removed++;
            }
        }

        return removed;
    }

    private static string Key(string physicalAgentId, string focusKey) =>
        Prefix + physicalAgentId + ":" + focusKey;
}
