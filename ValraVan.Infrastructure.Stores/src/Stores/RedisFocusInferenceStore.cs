using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Hot-path inference event store. Redis sorted sets keyed by epoch-ms. 7-day TTL.
/// </summary>
public class RedisFocusInferenceStore : IFocusInferenceStore
{
    private readonly IDatabase _db;
    private readonly ILogger<RedisFocusInferenceStore> _logger;
    private static readonly TimeSpan InferenceTtl = TimeSpan.FromDays(7);

    // Atomic replace-matching-runId-then-insert in a single round trip. Without this,
    // a re-save of the same runId would create a duplicate entry. Lua guarantees
    // atomicity against other writers.
    private const string SaveRunScript = @"
local key   = KEYS[1]
local runId = ARGV[1]
local json  = ARGV[2]
local score = tonumber(ARGV[3])
local all   = redis.call('ZRANGE', key, 0, -1)
for _, v in ipairs(all) do
    if string.find(v, runId, 1, true) then
        redis.call('ZREM', key, v)
        break
    end
end
redis.call('ZADD', key, score, json)
return 1";

    public RedisFocusInferenceStore(IConnectionMultiplexer redis, ILogger<RedisFocusInferenceStore> logger)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task AppendAsync(string focusKey, string agentId, InferenceEventEntry evt, CancellationToken ct = default)
    {
        var key = GetKey(focusKey, agentId);
        // The score is epoch milliseconds, so events sort chronologically; DateTimeOffset applies
        // the DateTime's Kind, so a Local or Unspecified timestamp is converted using the
        // machine's offset.
        var score = new DateTimeOffset(evt.Timestamp).ToUnixTimeMilliseconds();
        // Sorted set members are unique strings, so an event serializing to exactly the same JSON
        // as an existing one only updates its score instead of adding a second entry.
        var json = JsonSerializer.Serialize(evt, SafeJson.CamelCase);
        
        // Use batch for append + TTL
        var batch = _db.CreateBatch();
        var addTask = batch.SortedSetAddAsync(key, json, score);
        var expireTask = batch.KeyExpireAsync(key, InferenceTtl);
        batch.Execute();
        await addTask;
        await expireTask;

        _logger.LogDebug("Appended inference event {EventType} for {AgentId} in focus {FocusKey}", evt.EventType, agentId, focusKey);
    }

    /// <summary>
    /// Appends an event to the per-run sub-key.
    /// </summary>
    public async Task AppendToRunAsync(string focusKey, string agentId, string runId, InferenceEventEntry evt, CancellationToken ct = default)
    {
        var key = GetRunKey(focusKey, agentId, runId);
        var score = new DateTimeOffset(evt.Timestamp).ToUnixTimeMilliseconds();
        var json = JsonSerializer.Serialize(evt, SafeJson.CamelCase);
        var batch = _db.CreateBatch();
        var addTask = batch.SortedSetAddAsync(key, json, score);
        var expireTask = batch.KeyExpireAsync(key, InferenceTtl);
        batch.Execute();
        await addTask;
        await expireTask;
    }

    public async Task<IReadOnlyList<InferenceEventEntry>> GetRecentAsync(string focusKey, string agentId, int count = 50, CancellationToken ct = default)
    {
        var key = GetKey(focusKey, agentId);
        return await ReadSortedSetAsync<InferenceEventEntry>(key, count, agentId, focusKey);
    }

    public async Task<IReadOnlyList<InferenceEventEntry>> GetRunEventsAsync(string focusKey, string agentId, string runId, int count = 200, CancellationToken ct = default)
    {
        var key = GetRunKey(focusKey, agentId, runId);
        return await ReadSortedSetAsync<InferenceEventEntry>(key, count, agentId, focusKey);
    }

    public async Task SaveRunAsync(string focusKey, string agentId, InferenceRunSummary run, CancellationToken ct = default)
    {
        // Atomic replace-matching-runId + insert via Lua, so two snapshots for the same
        // runId cannot coexist in the sorted set.
        var key = GetRunsIndexKey(focusKey, agentId);
        var json = JsonSerializer.Serialize(run, SafeJson.CamelCase);
        // Runs are ordered by their start time, not by save time, so re-saving a run keeps its
        // position.
        var score = new DateTimeOffset(run.StartedAt).ToUnixTimeMilliseconds();

        // Lua: scan and remove entries containing runId, then ZADD the new entry.
        await _db.ScriptEvaluateAsync(
            SaveRunScript,
            new RedisKey[] { key },
            new RedisValue[] { run.RunId, json, score });

        // Renew TTL.
        await _db.KeyExpireAsync(key, InferenceTtl);
    }

    public async Task<IReadOnlyList<InferenceRunSummary>> GetRunsAsync(string focusKey, string agentId, int count = 20, CancellationToken ct = default)
    {
        var key = GetRunsIndexKey(focusKey, agentId);

        // Defensive dedup: over-fetch (count*2) so `count` unique runs can remain after
        // dedup. When an Active and a non-Active snapshot share a RunId, the non-Active
        // one wins.
        var rawEntries = await ReadSortedSetAsync<InferenceRunSummary>(key, count * 2, agentId, focusKey);

        var byRunId = new Dictionary<string, InferenceRunSummary>(rawEntries.Count);
        foreach (var e in rawEntries)
        {
            // Entries without a RunId cannot be de-duplicated and are dropped.
            if (string.IsNullOrEmpty(e.RunId)) continue;

            if (byRunId.TryGetValue(e.RunId, out var existing))
            {
                // Only an Active entry is ever replaced; between two non-Active or two Active
                // snapshots the earlier one (lower score) is kept.
                if (existing.Status == "Active" && e.Status != "Active")
                {
                    byRunId[e.RunId] = e;
                }
            }
            else
            {
                byRunId[e.RunId] = e;
            }
        }

        // Dictionary order follows first insertion, so the result stays oldest-first; the last
        // `count` entries are the newest runs.
        return byRunId.Values.TakeLast(count).ToList();
    }

    private async Task<IReadOnlyList<T>> ReadSortedSetAsync<T>(string key, int count, string agentId, string focusKey)
    {
        RedisValue[] entries;
        try
        {
            // ZRANGE: ascending by score = chronological order.
            entries = await _db.SortedSetRangeByRankAsync(key, -count, -1, Order.Ascending);
        }
        catch (RedisServerException ex) when (ex.Message.Contains("WRONGTYPE"))
        {
            // A key holding another type is deleted so later writes can recreate it; the reader
            // sees an empty list.
            _logger.LogWarning("WRONGTYPE error on key {Key}, deleting corrupted key", key);
            await _db.KeyDeleteAsync(key);
            return Array.Empty<T>();
        }

        var results = new List<T>(entries.Length);

        foreach (var entry in entries)
        {
            if (entry.IsNullOrEmpty) continue;

            try
            {
                var item = JsonSerializer.Deserialize<T>(entry.ToString(), SafeJson.CamelCase);
                // Bad members are skipped individually so one corrupt entry does not hide the
                // rest.
                if (item != null) results.Add(item);
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Failed to deserialize entry for {AgentId} in {FocusKey}", agentId, focusKey);
            }
        }

        return results;
    }

    private static string GetKey(string focusKey, string agentId) => FocusKeys.Inference(focusKey, agentId);
    private static string GetRunKey(string focusKey, string agentId, string runId) => FocusKeys.InferenceRun(focusKey, agentId, runId);
    private static string GetRunsIndexKey(string focusKey, string agentId) => FocusKeys.Runs(focusKey, agentId);
}
