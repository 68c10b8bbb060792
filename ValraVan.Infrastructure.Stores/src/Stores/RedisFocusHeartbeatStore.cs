/*
 * Keeps one JSON heartbeat per focus in Redis so other code can tell whether the agent working on
 * that focus is still alive. Writes record the agent, the UTC time and the interval, and expire
 * after six intervals. Reads return null for a key of the wrong type or for bad JSON, and the
 * stale check builds on that read. Focus keys that the default-focus policy marks as default are
 * skipped by write and delete, but not by reads.
 */
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;
using ValraVan.Application.Abstractions.Focus;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed heartbeat store. TTL = interval * 6. O(1).
/// </summary>
public class RedisFocusHeartbeatStore : IFocusHeartbeatStore
{
    private readonly IDatabase _db;
    private readonly ILogger<RedisFocusHeartbeatStore> _logger;
    private readonly IDefaultFocusPolicy _defaultFocusPolicy;

    public RedisFocusHeartbeatStore(IConnectionMultiplexer redis, ILogger<RedisFocusHeartbeatStore> logger, IDefaultFocusPolicy defaultFocusPolicy)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _defaultFocusPolicy = defaultFocusPolicy ?? throw new ArgumentNullException(nameof(defaultFocusPolicy));
    }

    public async Task WriteHeartbeatAsync(string focusKey, string agentId, TimeSpan interval, CancellationToken ct = default)
    {
        // Default focuses never get a heartbeat written, so the stale check reports them as stale
        // unless a heartbeat already exists under that key.
        if (_defaultFocusPolicy.IsDefault(focusKey)) return;

        var key = GetKey(focusKey);
        var data = JsonSerializer.Serialize(new FocusHeartbeatData
        {
            AgentId = agentId,
            Timestamp = DateTime.UtcNow,
            IntervalMs = (int)interval.TotalMilliseconds
        }, SafeJson.CamelCase);

        // Example: a 10 s interval gives a 60 s TTL, well past the 30 s default stale threshold,
        // so a stale heartbeat stays readable for a while before Redis drops it.
        var ttl = TimeSpan.FromMilliseconds(interval.TotalMilliseconds * 6);
        await _db.StringSetAsync(key, data, ttl);
        _logger.LogDebug("Heartbeat written for agent {AgentId} in focus {FocusKey}, interval {IntervalMs}ms", agentId, focusKey, interval.TotalMilliseconds);
    }

    public async Task<FocusHeartbeatData?> GetHeartbeatAsync(string focusKey, CancellationToken ct = default)
    {
        var key = GetKey(focusKey);

        RedisValue json;
        try
        {
            json = await _db.StringGetAsync(key);
        }
        catch (RedisServerException ex) when (ex.Message.Contains("WRONGTYPE"))
        {
            // Key exists but isn't a string.
            // Self-heal by deleting the corrupt key and treating as "no heartbeat".
            _logger.LogWarning("WRONGTYPE error on heartbeat key {Key}, deleting corrupted key", key);
            await _db.KeyDeleteAsync(key);
            return null;
        }

        // Covers both a missing key and an empty stored value.
        if (json.IsNullOrEmpty) return null;

        try
        {
            return JsonSerializer.Deserialize<FocusHeartbeatData>(json.ToString(), SafeJson.CamelCase);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Failed to deserialize heartbeat for focus {FocusKey}", focusKey);
            return null;
        }
    }

    public async Task<bool> IsHeartbeatStaleAsync(string focusKey, int missedIntervals = 3, CancellationToken ct = default)
    {
        var heartbeat = await GetHeartbeatAsync(focusKey, ct);
        // A missing heartbeat counts as stale, whether it expired, was never written, or was
        // corrupt or unreadable.
        if (heartbeat == null) return true;

        // The threshold uses the interval stored in the heartbeat, not the current one: IntervalMs
        // 5000 with 3 missed intervals gives 15000 ms.
        var threshold = TimeSpan.FromMilliseconds(heartbeat.IntervalMs * missedIntervals);
        return (DateTime.UtcNow - heartbeat.Timestamp) > threshold;
    }

    public async Task DeleteHeartbeatAsync(string focusKey, CancellationToken ct = default)
    {
        if (_defaultFocusPolicy.IsDefault(focusKey)) return;

        var key = GetKey(focusKey);
        await _db.KeyDeleteAsync(key);
        _logger.LogDebug("Heartbeat deleted for focus {FocusKey}", focusKey);
    }

    private static string GetKey(string focusKey) => FocusKeys.Heartbeat(focusKey);
}
