/*
 * Lets workflow operations claim a key once per time window in Redis, with all keys kept under the
 * wf:idem: prefix.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Workflow.Abstractions.Execution;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed idempotency keys using <c>SET key "1" NX EX ttl</c>.
/// </summary>
public sealed class RedisWorkflowOperationIdempotencyStore : IWorkflowOperationIdempotencyStore
{
    private readonly IDatabase _db;
    private const string Prefix = "wf:idem:";

    public RedisWorkflowOperationIdempotencyStore(IConnectionMultiplexer redis)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
    }

    /// <summary>
    /// Returns true only for the caller whose write created the key; later callers get false until
    /// the ttl lapses or ReleaseAsync deletes the key.
    /// </summary>
    public Task<bool> TryClaimAsync(string key, TimeSpan ttl, CancellationToken ct = default) =>
        _db.StringSetAsync(Prefix + key, "1", ttl, When.NotExists);

    /// <summary>
    /// Deletes the key without checking who claimed it, so the next TryClaimAsync succeeds at once.
    /// </summary>
    public Task ReleaseAsync(string key, CancellationToken ct = default) => _db.KeyDeleteAsync(Prefix + key);
}
