/*
 * Maps each user in a tenant to a pinned agent id in Redis, with get, set, clear and list
 * operations over one hash per tenant. Reads and clears treat an empty tenant or user id as
 * nothing to do, while SetAsync rejects empty input.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions.Heartbeat;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Per-user Bridge pin store backed by a Redis hash:
///   key:   <c>heartbeat:bridge-pin:{tenantId}</c>
///   field: <c>{userId}</c>
///   value: <c>{agentId}</c>
///
/// One hash per tenant — bounded by user count. TTL not set: pins persist
/// until <see cref="ClearAsync"/> removes them.
/// </summary>
public sealed class RedisUserBridgePinStore : IUserBridgePinStore
{
    private readonly IDatabase _db;

    public RedisUserBridgePinStore(IConnectionMultiplexer redis)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
    }

    private static RedisKey Key(string tenantId) => $"heartbeat:bridge-pin:{tenantId}";

    public async Task<string?> GetAsync(string tenantId, string userId, CancellationToken ct = default)
    {
        // Empty ids return early without a Redis call; a missing field and an empty stored value
        // both come back as null.
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(userId)) return null;
        var value = await _db.HashGetAsync(Key(tenantId), userId);
        return value.IsNullOrEmpty ? null : (string?)value;
    }

    public Task SetAsync(string tenantId, string userId, string agentId, CancellationToken ct = default)
    {
        // All three ids must be non-empty; GetAsync would read an empty agentId back as null.
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(agentId))
            throw new ArgumentException("tenantId, userId, agentId all required");
        // Overwrites any earlier pin for the user, so each user has at most one agent.
        return _db.HashSetAsync(Key(tenantId), userId, agentId);
    }

    public Task ClearAsync(string tenantId, string userId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(tenantId) || string.IsNullOrEmpty(userId))
            return Task.CompletedTask;
        // Deleting the last field makes Redis drop the whole hash, so a tenant with no pins leaves
        // no key behind.
        return _db.HashDeleteAsync(Key(tenantId), userId);
    }

    public async Task<IReadOnlyList<string>> ListPinnedUsersAsync(string tenantId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(tenantId)) return Array.Empty<string>();
        // Only field names, which are user ids, are fetched; agent ids are not returned.
        var fields = await _db.HashKeysAsync(Key(tenantId));
        if (fields.Length == 0) return Array.Empty<string>();
        // Null or empty names are filtered out, and the result is a new array in the order Redis
        // returned the fields.
        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(
            System.Linq.Enumerable.Select(fields, static f => (string?)f),
            static s => !string.IsNullOrEmpty(s))!);
    }
}
