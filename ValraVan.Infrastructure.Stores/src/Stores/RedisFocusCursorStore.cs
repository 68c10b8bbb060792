/*
 * Stores each agent's cursor JSON for a focus as one field of a single Redis hash, so one agent's
 * cursor can be read, written or deleted by its agent id without touching the others. Plain writes
 * and the conditional write both reset a 30-day expiry on the whole hash, so the hash stays alive
 * while any agent keeps writing; reads and deletes leave the expiry as it is. The conditional
 * write runs a Lua script on the server, so the check and the write happen as one step. Reading
 * all cursors copes with a key of the wrong Redis type by deleting it and returning an empty map.
 */
namespace ValraVan.Infrastructure.Stores;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

/// <summary>
/// Redis Hash-backed implementation of cursor storage for distributed durability.
/// Provides O(1) lookup/update per agent cursor.
/// Automatically expires stale cursor hashes via TTL.
/// </summary>
public class RedisFocusCursorStore : IFocusCursorStore
{
    private readonly IDatabase _db;
    private readonly ILogger<RedisFocusCursorStore> _logger;

    // Cursor lifetime: 30 days (must be >= focus lifetime to prevent orphaned cursors)
    private static readonly TimeSpan CursorTtl = TimeSpan.FromDays(30);

    public RedisFocusCursorStore(IConnectionMultiplexer redis, ILogger<RedisFocusCursorStore> logger)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<string?> GetCursorJsonAsync(string focusKey, string agentId, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);

        var value = await _db.HashGetAsync(hashKey, agentId);
        return value.IsNullOrEmpty ? null : value.ToString();
    }

    public async Task SetCursorJsonAsync(string focusKey, string agentId, string cursorJson, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);

        // Pipeline both commands to minimize round trips
        var batch = _db.CreateBatch();
        var hashSetTask = batch.HashSetAsync(hashKey, agentId, cursorJson);
        // The expiry applies to the whole hash, not to one field, so any agent's write gives every
        // cursor in this focus another 30 days.
        var expireTask = batch.KeyExpireAsync(hashKey, CursorTtl);

        // Commands queued on a batch are sent only when Execute is called, so the tasks must be
        // awaited after this call, not before.
        batch.Execute();

        await hashSetTask;
        await expireTask;

        _logger.LogDebug(
            "Set cursor for agent {AgentId} in focus {FocusKey}",
            agentId, focusKey);
    }

    public async Task<Dictionary<string, string>> GetAllCursorsAsync(string focusKey, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);

        try
        {
            var value = await _db.HashGetAllAsync(hashKey);
            var result = new Dictionary<string, string>(value.Length);
            foreach (var field in value)
            {
                var jsonStr = field.Value;
                // Fields with empty values are left out, so this map can hold fewer entries than
                // the count from GetCursorCountAsync.
                if (!jsonStr.IsNullOrEmpty)
                {
                    result[field.Name.ToString()] = jsonStr.ToString();
                }
            }

            return result;
        }
        catch (RedisServerException ex) when (ex.Message.Contains("WRONGTYPE"))
        {
            // A key of another Redis type makes HGETALL fail with WRONGTYPE. Deleting the key lets
            // later hash commands on it succeed, and the caller sees no cursors.
            _logger.LogWarning(
                "WRONGTYPE error on key {Key}, auto-deleting corrupted key",
                hashKey);
            await _db.KeyDeleteAsync(hashKey);
            return new Dictionary<string, string>();
        }
    }

    public async Task DeleteCursorAsync(string focusKey, string agentId, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);

        await _db.HashDeleteAsync(hashKey, agentId);

        _logger.LogDebug("Deleted cursor for agent {AgentId} in focus {FocusKey}", agentId, focusKey);
    }

    public async Task<bool> CursorExistsAsync(string focusKey, string agentId, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);

        return await _db.HashExistsAsync(hashKey, agentId);
    }

    public async Task<long> GetCursorCountAsync(string focusKey, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);

        return await _db.HashLengthAsync(hashKey);
    }

    public async Task DeleteAllCursorsAsync(string focusKey, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);

        // Deleting the key drops every agent's cursor and the hash's expiry together.
        await _db.KeyDeleteAsync(hashKey);

        _logger.LogDebug("Deleted all cursors for focus {FocusKey}", focusKey);
    }

    // Lua script for compare-and-swap: writes only when the stored cursor exists and
    // has no driver.runId set.
    private static readonly LuaScript s_casRunIdScript = LuaScript.Prepare(@"
local current = redis.call('HGET', @hashKey, @field)
if current == false then
    return 0
end
local obj = cjson.decode(current)
if obj.driver and obj.driver.runId and obj.driver.runId ~= cjson.null then
    return 0
end
redis.call('HSET', @hashKey, @field, @newValue)
redis.call('EXPIRE', @hashKey, @ttlSeconds)
return 1");

    /// <summary>
    /// Returns true only when the script wrote. If the stored cursor has driver.runId "r1", the
    /// script returns 0 and nothing changes. If driver.runId is null or there is no driver, the
    /// stored cursor is replaced and the expiry is reset to 2,592,000 seconds. A missing cursor
    /// also returns 0, so this method cannot create a first cursor.
    /// </summary>
    public async Task<bool> SetCursorJsonIfRunIdNullAsync(string focusKey, string agentId, string cursorJson, CancellationToken ct = default)
    {
        var hashKey = GetHashKey(focusKey);

        // The prepared script runs atomically on the server.
        var result = await _db.ScriptEvaluateAsync(
            s_casRunIdScript,
            new
            {
                hashKey = (RedisKey)hashKey,
                field = (RedisValue)agentId,
                newValue = (RedisValue)cursorJson,
                ttlSeconds = (RedisValue)(int)CursorTtl.TotalSeconds
            });

        // The script returns only 1 or 0, and 0 covers both a missing cursor and one whose runId
        // is already set.
        var success = (int)result == 1;

        if (success)
        {
            _logger.LogDebug("CAS cursor write succeeded for agent {AgentId} in focus {FocusKey}",
                agentId, focusKey);
        }
        else
        {
            _logger.LogDebug("CAS cursor write failed (RunId already set) for agent {AgentId} in focus {FocusKey}",
                agentId, focusKey);
        }

        return success;
    }

    private static string GetHashKey(string focusKey) => FocusKeys.Cursors(focusKey);
}
