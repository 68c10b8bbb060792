/*
 * Records each tool invocation as counters in Redis and reads them back as per-scope or global
 * statistics. RecordInvocationAsync queues writes in one batch to a tenant-and-user hash, a global
 * per-tool hash, an hourly call counter, a capped error list, a global tool-to-tool sequence hash
 * and two index sets. The read methods find tool hashes through the index sets, look up each
 * indexed name, and drop names whose hash has expired. Tool names are lowercased on write, so
 * readers see lowercase names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using ValraVan.SharedKernel;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

public class RedisToolAnalyticsStore : IToolAnalyticsStore
{
    private readonly IDatabase _db;
    private const string RedisKeyPrefix = "tool_analytics:";
    private const string ToolIndexKey = "tool_analytics:_index";
    /// <summary>
    /// Limit for the lastError field; entries in the error log are cut separately at 200
    /// characters.
    /// </summary>
    private const int LastErrorMaxLength = 256;

    public RedisToolAnalyticsStore(IConnectionMultiplexer redis)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
    }

    public async Task RecordInvocationAsync(string tenantId, string userId, ToolAnalyticsRecord record, CancellationToken ct = default)
    {
        var now = record.InvokedAt;
        var hourKey = now.ToString("yyyy-MM-dd-HH", CultureInfo.InvariantCulture);
        // Lowercasing makes Search and search share one set of counters and index entries.
        var toolKey = record.ToolName.ToLowerInvariant();
        var scope = $"tenant:{tenantId}:user:{userId}";
        var agentKey = $"{RedisKeyPrefix}{scope}:tool:{toolKey}";
        var scopedIndexKey = $"{RedisKeyPrefix}{scope}:_index";
        // Same key as RedisKeyPrefix + "tool:" + toolKey, which GetAllToolStatsAsync reads; the
        // two forms must stay in step.
        var statsKey = $"tool_analytics:tool:{toolKey}";
        var hourlyKey = $"{RedisKeyPrefix}hourly:{hourKey}:{toolKey}";

        // A batch only queues commands and sends none of them until Execute; it is not a
        // transaction, so other clients can see some fields updated before others.
        var batch = _db.CreateBatch();
        var tasks = new List<Task>(20);

        // Index tool names
        tasks.Add(batch.SetAddAsync(scopedIndexKey, toolKey));
        tasks.Add(batch.SetAddAsync(ToolIndexKey, toolKey));

        // Core stats (both agent-scoped and aggregate)
        tasks.Add(batch.HashIncrementAsync(agentKey, "totalCalls"));
        tasks.Add(batch.HashIncrementAsync(agentKey, record.Success ? "successCount" : "errorCount"));
        tasks.Add(batch.HashIncrementAsync(statsKey, "totalCalls"));
        tasks.Add(batch.HashIncrementAsync(statsKey, record.Success ? "successCount" : "errorCount"));

        // Hourly bucket
        tasks.Add(batch.HashIncrementAsync(hourlyKey, "calls"));

        // lastSuccessAt / lastFailureAt — both scopes
        var nowIso = now.ToString("O");
        if (record.Success)
        {
            tasks.Add(batch.HashSetAsync(agentKey, "lastSuccessAt", nowIso));
            tasks.Add(batch.HashSetAsync(statsKey, "lastSuccessAt", nowIso));
        }
        else
        {
            tasks.Add(batch.HashSetAsync(agentKey, "lastFailureAt", nowIso));
            tasks.Add(batch.HashSetAsync(statsKey, "lastFailureAt", nowIso));

            if (!string.IsNullOrEmpty(record.Error))
            {
                // Keeps the first 256 characters and stores shorter errors whole.
                var errorSnippet = record.Error.Length > LastErrorMaxLength ? record.Error[..LastErrorMaxLength] : record.Error;
                tasks.Add(batch.HashSetAsync(agentKey, "lastError", errorSnippet));
                tasks.Add(batch.HashSetAsync(statsKey, "lastError", errorSnippet));
            }
        }

        // Duration buckets — both scopes
        var durationBucket = record.DurationMs switch { < 100 => "fast", < 500 => "normal", < 2000 => "slow", _ => "very_slow" };
        tasks.Add(batch.HashIncrementAsync(statsKey, $"duration_{durationBucket}"));
        tasks.Add(batch.HashIncrementAsync(agentKey, $"duration_{durationBucket}"));

        // Error log (ring buffer)
        if (!record.Success && !string.IsNullOrEmpty(record.Error))
        {
            var errorKey = $"{RedisKeyPrefix}errors:{toolKey}";
            tasks.Add(batch.ListRightPushAsync(errorKey, JsonSerializer.Serialize(new
            {
                ts = now,
                error = record.Error.Length > 200 ? record.Error[..200] : record.Error,
                parameters = record.Parameters,
            }, SafeJson.CamelCase)));
            // The range -100 to -1 keeps the newest 100 entries after each push, so the list works
            // as a ring buffer; its 30-day expiry is reset on every logged error.
            tasks.Add(batch.ListTrimAsync(errorKey, -100, -1));
            tasks.Add(batch.KeyExpireAsync(errorKey, TimeSpan.FromDays(30)));
        }

        // Tool sequence tracking
        if (!string.IsNullOrEmpty(record.PreviousTool))
        {
            var seqKey = $"{RedisKeyPrefix}sequences";
            // PreviousTool is used as given while the current name is lowercased, so Search
            // followed by Fetch counts under Search→fetch; the hash is global, not per scope.
            var seqPair = $"{record.PreviousTool}→{toolKey}";
            tasks.Add(batch.HashIncrementAsync(seqKey, seqPair));
        }

        // TTL on all keys
        tasks.Add(batch.KeyExpireAsync(hourlyKey, TimeSpan.FromDays(7)));
        tasks.Add(batch.KeyExpireAsync(statsKey, TimeSpan.FromDays(30)));
        tasks.Add(batch.KeyExpireAsync(agentKey, TimeSpan.FromDays(30)));
        tasks.Add(batch.KeyExpireAsync(scopedIndexKey, TimeSpan.FromDays(30)));
        tasks.Add(batch.KeyExpireAsync($"{RedisKeyPrefix}sequences", TimeSpan.FromDays(30)));

        // Execute must come after every command is queued; awaiting the tasks before it would
        // never finish, because nothing has been sent.
        batch.Execute();
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// Returns all tool stats for a specific agent (scoped by tenant + user).
    /// Returns an empty collection if no analytics data exists for the given scope.
    /// </summary>
    public async Task<Dictionary<string, Dictionary<string, string>>> GetToolStatsForScopeAsync(string tenantId, string userId, CancellationToken ct = default)
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        var scope = $"tenant:{tenantId}:user:{userId}";
        var scopedIndexKey = $"{RedisKeyPrefix}{scope}:_index";
        // Each indexed name then costs one HashGetAll round trip, run one after another.
        var tools = await _db.SetMembersAsync(scopedIndexKey);

        foreach (var toolName in tools)
        {
            var name = toolName.ToString();
            var key = $"{RedisKeyPrefix}{scope}:tool:{name}";
            var entries = await _db.HashGetAllAsync(key);

            // Phantom entry cleanup: if the stat hash disappeared (expired, manually
            // flushed) but the index still references the tool, there's nothing to
            // report — skip and remove from index to keep the set honest.
            if (entries.Length == 0)
            {
                // Removing while looping is allowed here because tools is an array that was
                // already fetched.
                await _db.SetRemoveAsync(scopedIndexKey, toolName);
                continue;
            }

            var stats = new Dictionary<string, string>(entries.Length);
            foreach (var entry in entries)
                stats[entry.Name.ToString()] = entry.Value.ToString();
            // Values come back as strings: counters as integer text and timestamps in round-trip O
            // format.
            result[name] = stats;
        }

        return result;
    }

    /// <summary>
    /// Returns all tool stats as a raw <see cref="Dictionary{TKey,TValue}"/> of hash fields.
    /// </summary>
    public async Task<Dictionary<string, Dictionary<string, string>>> GetAllToolStatsAsync(CancellationToken ct = default)
    {
        var result = new Dictionary<string, Dictionary<string, string>>();
        // The global index never expires, so this pruning is what removes names whose stats hash
        // lapsed after 30 idle days.
        var tools = await _db.SetMembersAsync(ToolIndexKey);

        foreach (var toolName in tools)
        {
            var name = toolName.ToString();
            var key = $"{RedisKeyPrefix}tool:{name}";
            var entries = await _db.HashGetAllAsync(key);

            // Phantom entry cleanup — see note in GetToolStatsForScopeAsync.
            if (entries.Length == 0)
            {
                await _db.SetRemoveAsync(ToolIndexKey, toolName);
                continue;
            }

            var stats = new Dictionary<string, string>(entries.Length);
            foreach (var entry in entries)
                stats[entry.Name.ToString()] = entry.Value.ToString();
            result[name] = stats;
        }

        return result;
    }

    /// <summary>
    /// Returns all tool sequence counts (key = "tool_a→tool_b", value = count).
    /// </summary>
    public async Task<Dictionary<string, long>> GetSequencesAsync(CancellationToken ct = default)
    {
        var entries = await _db.HashGetAllAsync($"{RedisKeyPrefix}sequences");
        var result = new Dictionary<string, long>(entries.Length);
        foreach (var entry in entries)
        {
            // Fields whose value is not a whole number are left out, so the read does not fail on
            // them.
            if (entry.Value.TryParse(out long count))
                result[entry.Name.ToString()] = count;
        }
        return result;
    }
}
