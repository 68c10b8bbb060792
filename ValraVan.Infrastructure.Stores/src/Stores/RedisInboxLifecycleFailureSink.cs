/*
 * Keeps a per-tenant record of failed inbox-lifecycle events in Redis, with each failure stored as
 * JSON in a hash and indexed by id in a sorted set scored by its UTC time in milliseconds.
 * RecordAsync writes both keys and refreshes their expiry, then trims the oldest entries.
 * ListAsync reads ids newest-first from the sorted set and fetches their JSON from the hash.
 * GetAsync reads only the hash, and CountAsync reads only the sorted set. The two keys stay in
 * step because every write and removal touches both with the same id.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions.Inbox;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using ValraVan.SharedKernel;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed dead-letter queue for inbox-lifecycle consumer failures.
///
/// Keys (per tenant):
///   <c>inbox:lifecycle:failures:{tenantId}</c>      sorted set ordered by ms timestamp
///   <c>inbox:lifecycle:failures:{tenantId}:data</c> hash by failure id → JSON
///
/// Retention policies:
/// <list type="bullet">
///   <item>TTL 30 days on both keys (auto-cleanup if never reaped)</item>
///   <item>Soft cap of 500 entries per tenant via ZRANGE-based trim on each RecordAsync</item>
/// </list>
/// </summary>
public sealed class RedisInboxLifecycleFailureSink : IInboxLifecycleFailureSink
{
    private static readonly TimeSpan Ttl               = TimeSpan.FromDays(30);
    private const           int       MaxPerTenant     = 500;

    private readonly IDatabase _db;
    private readonly ILogger<RedisInboxLifecycleFailureSink> _logger;

    public RedisInboxLifecycleFailureSink(
        IConnectionMultiplexer redis,
        ILogger<RedisInboxLifecycleFailureSink> logger)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db      = redis.GetDatabase();
        _logger  = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    private static string ZKey(string tenantId) => $"inbox:lifecycle:failures:{tenantId}";
    private static string HKey(string tenantId) => $"inbox:lifecycle:failures:{tenantId}:data";

    public async Task RecordAsync(
        InboxLifecycleEvent envelope,
        string               reason,
        CancellationToken    ct = default)
    {
        // A missing tenant means there is no key to write to, so the failure is logged and dropped
        // without storing anything.
        var tenantId = envelope.ActorScope.TenantId;
        if (string.IsNullOrEmpty(tenantId))
        {
            _logger.LogWarning(
                "Cannot record lifecycle failure for {AggregateKey}: envelope has no tenant",
                envelope.AggregateKey);
            return;
        }

        // The id is a GUID in "N" format (32 hex digits, no dashes). It serves as both the
        // sorted-set member and the hash field, which is what links the two keys.
        var failure = new InboxLifecycleFailure(
            Id:            Guid.NewGuid().ToString("N"),
            TenantId:      tenantId,
            AggregateKey:  envelope.AggregateKey,
            Source:        envelope.Source,
            Action:        envelope.Action.ToString(),
            Origin:        envelope.Origin.ToString(),
            Reason:        reason,
            OccurredAtUtc: DateTime.UtcNow,
            EnvelopeJson:  JsonSerializer.Serialize(envelope, SafeJson.CamelCase));

        var zkey      = ZKey(tenantId);
        var hkey      = HKey(tenantId);
        // Uses the same timestamp as the stored record, so the sort order matches OccurredAtUtc.
        // The zero offset matches the UTC kind of DateTime.UtcNow.
        var scoreMs   = new DateTimeOffset(failure.OccurredAtUtc, TimeSpan.Zero).ToUnixTimeMilliseconds();
        var serialized = JsonSerializer.Serialize(failure, SafeJson.CamelCase);

        // The batch queues all four commands and sends them together on Execute. The tasks
        // complete only after Execute, so they are awaited afterwards. Each write resets the
        // expiry, so keys expire a full TTL after the latest failure.
        var batch = _db.CreateBatch();
        var t1    = batch.SortedSetAddAsync(zkey, failure.Id, scoreMs);
        var t2    = batch.HashSetAsync(hkey, failure.Id, serialized);
        var t3    = batch.KeyExpireAsync(zkey, Ttl);
        var t4    = batch.KeyExpireAsync(hkey, Ttl);
        batch.Execute();
        await Task.WhenAll(t1, t2, t3, t4);

        // Soft cap: drop the oldest entries beyond MaxPerTenant.
        var total = await _db.SortedSetLengthAsync(zkey);
        // For example, a total of 503 gives stop = 503 - 500 - 1 = 2. Ranks 0 to 2, the three
        // lowest scores and therefore the oldest, are removed.
        if (total > MaxPerTenant)
        {
            var overflow = await _db.SortedSetRangeByRankAsync(zkey, start: 0, stop: total - MaxPerTenant - 1);
            if (overflow.Length > 0)
            {
                await _db.SortedSetRemoveAsync(zkey, overflow);
                // Deletes the same ids from the hash so no orphaned JSON remains for trimmed
                // entries.
                await _db.HashDeleteAsync(hkey, Array.ConvertAll(overflow, v => (RedisValue)v));
            }
        }

        _logger.LogDebug(
            "Recorded lifecycle failure {Id} reason={Reason} aggregate={AggregateKey} tenant={Tenant}",
            failure.Id, reason, envelope.AggregateKey, tenantId);
    }

    public async Task<IReadOnlyList<InboxLifecycleFailure>> ListAsync(
        string            tenantId,
        int               limit = 100,
        CancellationToken ct    = default)
    {
        var zkey = ZKey(tenantId);
        // Descending order returns the highest scores first, which are the newest failures. With
        // limit 100, stop is 99.
        var ids  = await _db.SortedSetRangeByRankAsync(
            zkey, start: 0, stop: limit - 1, order: Order.Descending);

        if (ids.Length == 0) return [];

        var hkey    = HKey(tenantId);
        // Values come back in the same order as ids. Fields missing from the hash return null and
        // are skipped below, so the result can be shorter than ids.
        var payloads = await _db.HashGetAsync(hkey, Array.ConvertAll(ids, v => (RedisValue)v));

        var result = new List<InboxLifecycleFailure>(payloads.Length);
        foreach (var p in payloads)
        {
            if (p.IsNullOrEmpty) continue;
            // Malformed records are logged and left out rather than failing the whole list.
            var parsed = TryDeserialize(p!);
            if (parsed is not null) result.Add(parsed);
        }
        return result;
    }

    public async Task<InboxLifecycleFailure?> GetAsync(
        string            tenantId,
        string            id,
        CancellationToken ct = default)
    {
        var payload = await _db.HashGetAsync(HKey(tenantId), id);
        return payload.IsNullOrEmpty ? null : TryDeserialize(payload!);
    }

    public async Task RemoveAsync(
        string            tenantId,
        string            id,
        CancellationToken ct = default)
    {
        // Removes from both keys so they stay in step. An unknown id is a no-op on each.
        await _db.SortedSetRemoveAsync(ZKey(tenantId), id);
        await _db.HashDeleteAsync(HKey(tenantId), id);
    }

    /// <summary>
    /// Counts sorted-set members, which can include ids whose hash entry is already gone.
    /// </summary>
    public Task<long> CountAsync(string tenantId, CancellationToken ct = default) =>
        _db.SortedSetLengthAsync(ZKey(tenantId));

    /// <summary>
    /// Only JSON errors are caught. Redis errors from callers still propagate.
    /// </summary>
    private InboxLifecycleFailure? TryDeserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<InboxLifecycleFailure>(json, SafeJson.CamelCase);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Skipping malformed lifecycle-failure record");
            return null;
        }
    }
}
