/*
 * Keeps an experience graph in Redis: node and link JSON sit under prefixed string keys with a
 * 90-day expiry, and a shared stats hash holds per-type link counters plus the last computation
 * run time. Link writes and deletes adjust those counters only when a link key is newly created or
 * an existing one is removed. A capped Redis list serves as a recompute queue, which is read and
 * trimmed in one transaction. Tag sets index experiences by lowercased tag, and a per-experience
 * JSON list records which tags were indexed. Both of these expire after 7 days. A key scan streams
 * every stored link value back in groups.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ValraVan.Application.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis implementation of IGraphStore using StackExchange.Redis.
///
/// Key schema:
/// - experience:graph:{id} — node data as JSON (Application.Abstractions.GraphNode)
/// - experience:links:{id} — link data as JSON (Application.Abstractions.TypedLink)
/// - experience:recompute:queue — Redis List for dirty node tracking
/// - experience:links:_stats — Hash for per-type link counts + metadata
///
/// TTL: 90 days for graph data (refreshed on updates).
/// </summary>
public class RedisGraphStore : IGraphStore
{
    // 90 days
    private static readonly TimeSpan GraphTtl = TimeSpan.FromDays(90);
    // 7 days
    private static readonly TimeSpan TagIndexTtl = TimeSpan.FromDays(7);

    /// <summary>
    /// Taken once from the multiplexer in the constructor; every command except the key scan goes
    /// through this database.
    /// </summary>
    private readonly IDatabase _db;
    private readonly ILogger<RedisGraphStore> _logger;

    private const string GraphKeyPrefix = "experience:graph:";
    private const string LinksKeyPrefix = "experience:links:";
    private const string RecomputeQueueKey = "experience:recompute:queue";
    /// <summary>
    /// This key also starts with the link prefix, so the scan pattern in ScanLinkValuesAsync
    /// matches it; MGET returns nil for this non-string key, and the null check there skips it.
    /// </summary>
    private const string LinkStatsKey = "experience:links:_stats";
    private const string LastRunField = "lastRun";
    /// <summary>
    /// Upper bound on the recompute list; EnqueueForRecomputationAsync drops ids once the length
    /// reaches it.
    /// </summary>
    private const long MaxRecomputeQueueLength = 10_000;

    public RedisGraphStore(IConnectionMultiplexer redis, ILogger<RedisGraphStore> logger)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<string?> GetNodeJsonAsync(string experienceId, CancellationToken ct = default)
    {
        var value = await _db.StringGetAsync(GraphKeyPrefix + experienceId);
        // Both a missing key and an empty stored string come back as null.
        return value.IsNullOrEmpty ? null : value.ToString();
    }

    public async Task SetNodeJsonAsync(string experienceId, string json, CancellationToken ct = default)
    {
        // Overwrites any earlier value and resets the expiry to 90 days on every write.
        await _db.StringSetAsync(
            GraphKeyPrefix + experienceId,
            json,
            GraphTtl);
    }

    public async Task<string?> GetLinkJsonAsync(string linkId, CancellationToken ct = default)
    {
        var value = await _db.StringGetAsync(LinksKeyPrefix + linkId);
        return value.IsNullOrEmpty ? null : value.ToString();
    }

    public async Task SetLinkJsonAsync(string linkId, string json, CancellationToken ct = default)
    {
        // Existence is read before the write because afterwards the key always exists; only a
        // newly created link adds to the stats, and overwriting an existing link leaves the
        // counters unchanged even if its type differs.
        var existed = await _db.KeyExistsAsync(LinksKeyPrefix + linkId);
        await _db.StringSetAsync(
            LinksKeyPrefix + linkId,
            json,
            GraphTtl);

        if (!existed)
        {
            // An unknown or unreadable type is not counted at all.
            var linkType = ExtractLinkType(json);
            if (linkType != null)
            {
                await _db.HashIncrementAsync(LinkStatsKey, linkType, 1);
            }
        }
    }

    public async Task DeleteLinkAsync(string linkId, CancellationToken ct = default)
    {
        // The stored value is read before deletion so the removed link's type is still known for
        // the decrement; a missing key causes no decrement.
        var existing = await _db.StringGetAsync(LinksKeyPrefix + linkId);

        await _db.KeyDeleteAsync(LinksKeyPrefix + linkId);

        if (!existing.IsNullOrEmpty)
        {
            var linkType = ExtractLinkType(existing.ToString());
            if (linkType != null)
            {
                await _db.HashIncrementAsync(LinkStatsKey, linkType, -1);
            }
        }
    }

    public async Task<(long Hard, long Strong, long Soft)> GetLinkCountsAsync(CancellationToken ct = default)
    {
        var entries = await _db.HashGetAllAsync(LinkStatsKey);
        long hard = 0, strong = 0, soft = 0;
        foreach (var entry in entries)
        {
            var key = entry.Name.ToString();
            // Only the three type fields are taken, so lastRun and any other field are ignored; a
            // missing or unparseable counter stays 0.
            if (key is "hard" or "strong" or "soft" && entry.Value.TryParse(out long count))
            {
                switch (key)
                {
                    case "hard": hard = count; break;
                    case "strong": strong = count; break;
                    case "soft": soft = count; break;
                }
            }
        }
        return (hard, strong, soft);
    }

    public async Task SetLinkCountsAsync(long hard, long strong, long soft, CancellationToken ct = default)
    {
        // Overwrites the three counters outright and leaves the lastRun field in the same hash
        // untouched.
        await _db.HashSetAsync(LinkStatsKey,
        [
            new HashEntry("hard", hard),
            new HashEntry("strong", strong),
            new HashEntry("soft", soft),
        ]);
    }

    public async Task SetLastComputationRunAsync(DateTime timestampUtc, CancellationToken ct = default)
    {
        // The "O" round-trip format keeps full precision and the DateTime kind so the getter can
        // restore it.
        await _db.HashSetAsync(LinkStatsKey, LastRunField, timestampUtc.ToString("O"));
    }

    public async Task<DateTime?> GetLastComputationRunAsync(CancellationToken ct = default)
    {
        var value = await _db.HashGetAsync(LinkStatsKey, LastRunField);
        if (value.IsNullOrEmpty) return null;
        // RoundtripKind restores the kind written by the "O" format; text that fails to parse
        // yields null rather than throwing.
        return DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Best-effort extraction of linkType from stored link JSON.
    /// Returns null if the link cannot be identified.
    /// </summary>
    private string? ExtractLinkType(string json)
    {
        try
        {
            // Any failure, including a non-numeric linkType that makes GetInt32 throw, is caught
            // below; for example, a linkType of 2 maps to "strong".
            using var doc = SafeJson.Parse(json);
            if (doc.RootElement.TryGetProperty("linkType", out var linkTypeProp))
            {
                return linkTypeProp.GetInt32() switch
                {
                    1 => "hard",
                    2 => "strong",
                    3 => "soft",
                    _ => null
                };
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to extract linkType from JSON");
        }
        return null;
    }

    public async Task<List<string>> GetRecomputeQueueAsync(int limit, CancellationToken ct = default)
    {
        // Reading and trimming run as one MULTI/EXEC. With limit 50, LRANGE 0..49 returns the
        // first 50 ids and LTRIM 50..-1 drops exactly those. Ids pushed by another client cannot
        // land between the read and the trim.
        var tx = _db.CreateTransaction();
        var rangeTask = tx.ListRangeAsync(RecomputeQueueKey, 0, limit - 1);
        // The trim result is discarded; its task completes when the transaction executes.
        _ = tx.ListTrimAsync(RecomputeQueueKey, limit, -1);
        await tx.ExecuteAsync();

        // Commands queued in a transaction complete only after ExecuteAsync, so the range result
        // is awaited here and not earlier.
        var entries = await rangeTask;
        return entries.Select(v => v.ToString()).ToList();
    }

    public async Task EnqueueForRecomputationAsync(string experienceId, CancellationToken ct = default)
    {
        // Ids are not deduplicated, so the same id can appear in the queue several times.
        var queueLength = await _db.ListLengthAsync(RecomputeQueueKey);
        if (queueLength >= MaxRecomputeQueueLength) return;

        await _db.ListRightPushAsync(RecomputeQueueKey, experienceId);
    }

    public async Task<long> GetRecomputeQueueLengthAsync(CancellationToken ct = default)
    {
        return await _db.ListLengthAsync(RecomputeQueueKey);
    }

    /// <summary>
    /// Get multiple nodes' JSON in a single Redis round-trip via StringGetAsync(keys[]).
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string?>> GetMultipleNodeJsonAsync(IReadOnlyCollection<string> experienceIds, CancellationToken ct = default)
    {
        // MGET returns values in key order. The loop below walks the same collection again, so
        // index i lines up each id with its value.
        var keys = experienceIds.Select(id => (RedisKey)(GraphKeyPrefix + id)).ToArray();
        var values = await _db.StringGetAsync(keys);

        var result = new Dictionary<string, string?>(experienceIds.Count);
        int i = 0;
        foreach (var id in experienceIds)
        {
            result[id] = values[i].IsNullOrEmpty ? null : values[i].ToString();
            i++;
        }
        return result;
    }

    /// <summary>
    /// Save multiple nodes and links in a single Redis pipeline/transaction.
    /// Uses a Batch to send all SET commands in one round-trip.
    /// Link stats are computed client-side from the batch data.
    /// </summary>
    public async Task SetBatchAsync(
        IReadOnlyList<KeyValuePair<string, string>> nodeEntries,
        IReadOnlyList<KeyValuePair<string, string>> linkEntries,
        CancellationToken ct = default)
    {
        // Determine which links are existing vs new by checking existence first
        bool[] linkExisted = [];
        // Existence is checked in its own batch before any write, because after the writes every
        // link key exists; with no links, the array stays empty and the counting loop never runs.
        if (linkEntries.Count > 0)
        {
            var existsBatch = _db.CreateBatch();
            var existsTasks = linkEntries
                .Select(e => existsBatch.KeyExistsAsync(LinksKeyPrefix + e.Key))
                .ToArray();
            // Execute sends the queued commands; the tasks only complete after that, so awaiting
            // them first would not progress.
            existsBatch.Execute();
            linkExisted = await Task.WhenAll(existsTasks);
        }

        // Send all writes in a single pipeline round-trip
        var batch = _db.CreateBatch();
        var tasks = new List<Task>(nodeEntries.Count + linkEntries.Count);

        foreach (var (id, json) in nodeEntries)
        {
            tasks.Add(batch.StringSetAsync(GraphKeyPrefix + id, json, GraphTtl));
        }

        foreach (var (id, json) in linkEntries)
        {
            tasks.Add(batch.StringSetAsync(LinksKeyPrefix + id, json, GraphTtl));
        }

        // Nodes and links go out in one pipelined batch, which is not a transaction, so each SET
        // succeeds or fails on its own.
        batch.Execute();
        await Task.WhenAll(tasks);

        // Compute new-type link counts client-side
        var typeCounts = new Dictionary<string, long>(StringComparer.Ordinal);
        for (int i = 0; i < linkEntries.Count; i++)
        {
            if (!linkExisted[i])
            {
                var linkType = ExtractLinkType(linkEntries[i].Value);
                if (linkType != null)
                {
                    // Counts are grouped per type, so three new "soft" links become one increment
                    // of 3.
                    typeCounts[linkType] = typeCounts.TryGetValue(linkType, out var c) ? c + 1 : 1;
                }
            }
        }

        foreach (var (type, add) in typeCounts)
        {
            // One HINCRBY per type is issued, only after all writes have completed.
            await _db.HashIncrementAsync(LinkStatsKey, type, add);
        }
    }

    /// <summary>
    /// Update the tag index for an experience.
    /// Removes experienceId from old tag sets, adds to new tag sets.
    /// </summary>
    public async Task UpdateTagIndexAsync(string experienceId, IReadOnlyList<string> previousTags, IReadOnlyList<string> newTags, CancellationToken ct = default)
    {
        var batch = _db.CreateBatch();
        var tasks = new List<Task>();

        // Remove from old tags
        var newTagSet = new HashSet<string>(newTags, StringComparer.OrdinalIgnoreCase);
        foreach (var tag in previousTags)
        {
            if (!newTagSet.Contains(tag))
            {
                // Only tags dropped from the new list are removed; tags kept in both lists are
                // re-added below, which is harmless for a set.
                tasks.Add(batch.SetRemoveAsync(TagIndexPrefix + tag.ToLowerInvariant(), experienceId));
            }
        }

        // Add to new tags
        foreach (var tag in newTags)
        {
            var key = TagIndexPrefix + tag.ToLowerInvariant();
            tasks.Add(batch.SetAddAsync(key, experienceId));
            // Ensure fallback TTL on the set so orphaned sets eventually expire
            tasks.Add(batch.KeyExpireAsync(key, TagIndexTtl));
        }

        batch.Execute();
        // When both tag lists are empty, nothing is queued and there is nothing to await.
        if (tasks.Count > 0)
        {
            await Task.WhenAll(tasks);
        }
    }

    /// <summary>
    /// Get the tags that were indexed for an experience.
    /// </summary>
    public async Task<IReadOnlyList<string>> GetIndexedTagsAsync(string experienceId, CancellationToken ct = default)
    {
        var value = await _db.StringGetAsync(IndexedTagsPrefix + experienceId);
        // A missing record yields an empty list; a JSON null body also ends as empty through the
        // fallback below.
        if (value.IsNullOrEmpty) return [];
        return JsonSerializer.Deserialize<List<string>>(value.ToString()) ?? [];
    }

    /// <summary>
    /// Store the tags that were indexed for an experience.
    /// </summary>
    public async Task SetIndexedTagsAsync(string experienceId, IReadOnlyList<string> tags, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(tags);
        // Uses the same 7-day expiry as the tag sets it describes.
        await _db.StringSetAsync(IndexedTagsPrefix + experienceId, json, TagIndexTtl);
    }

    /// <summary>
    /// Get all experience IDs for a given tag from the tag index.
    /// </summary>
    public async Task<HashSet<string>> GetExperienceIdsByTagAsync(string tag, CancellationToken ct = default)
    {
        // Lowercased to match the keys UpdateTagIndexAsync writes, so lookups ignore tag case.
        var members = await _db.SetMembersAsync(TagIndexPrefix + tag.ToLowerInvariant());
        var result = new HashSet<string>(members.Length);
        foreach (var member in members)
        {
            if (!member.IsNullOrEmpty) result.Add(member.ToString());
        }
        return result;
    }

    public async IAsyncEnumerable<string> ScanLinkValuesAsync([EnumeratorCancellation] CancellationToken ct = default)
    {
        // Scan all link keys — StackExchange.Redis KeysAsync handles cursor pagination internally
        var server = _db.Multiplexer.GetServer(_db.Multiplexer.GetEndPoints().First());
        var batch = new List<RedisKey>(BatchSize);

        // Keys arrive in pages of 250 and are fetched in groups of BatchSize.
        await foreach (var key in server.KeysAsync(pattern: "experience:links:*", pageSize: 250))
        {
            // Cancellation is checked once per key and ends the stream quietly instead of
            // throwing.
            if (ct.IsCancellationRequested) yield break;

            batch.Add(key);
            // With 250 matching keys, there are two full MGETs of 100 here and a final flush of 50
            // below.
            if (batch.Count >= BatchSize)
            {
                var values = await _db.StringGetAsync(batch.ToArray());
                batch.Clear();

                foreach (var value in values)
                {
                    // Keys that expire between the scan and the fetch, or hold non-string values,
                    // come back nil and are skipped.
                    if (!value.IsNullOrEmpty)
                        yield return value.ToString();
                }
            }
        }

        // Flush remaining batch
        if (batch.Count > 0)
        {
            var values = await _db.StringGetAsync(batch.ToArray());
            foreach (var value in values)
            {
                if (!value.IsNullOrEmpty)
                    yield return value.ToString();
            }
        }
    }

    private const string TagIndexPrefix = "experience:tag:";
    private const string IndexedTagsPrefix = "experience:indexed-tags:";
    /// <summary>
    /// Used only by ScanLinkValuesAsync to size each multi-key fetch.
    /// </summary>
    private const int BatchSize = 100;
}
