/*
 * Keeps an audit log for each focus key in a Redis sorted set, storing each entry as camelCase
 * JSON scored by its timestamp in milliseconds. AppendAsync adds the entry and resets the key's
 * 30-day expiry in one batch. GetEntriesAsync returns the newest entries first, skipping those
 * that can't be read. If the key holds some other Redis type, the reads delete it and report an
 * empty log.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using ValraVan.Domain;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using ValraVan.SharedKernel;
using ValraVan.Application.Abstractions.Models;

namespace ValraVan.Infrastructure.Stores
{
    public class RedisFocusAuditStore : IFocusAuditStore
    {
        /// <summary>
        /// The expiry is reset on every append, so the whole log lasts 30 days after the latest
        /// append, not 30 days per entry.
        /// </summary>
        private static readonly TimeSpan AuditTtl = TimeSpan.FromDays(30);
        private readonly IDatabase _db;
        private readonly ILogger<RedisFocusAuditStore> _logger;

        public RedisFocusAuditStore(IConnectionMultiplexer redis, ILogger<RedisFocusAuditStore> logger)
        {
            ArgumentNullException.ThrowIfNull(redis);
            _db = redis.GetDatabase();
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task AppendAsync(string focusKey, FocusAuditEntry entry, CancellationToken ct = default)
        {
            var key = GetSortedSetKey(focusKey);
            // Later timestamps get higher scores, which the descending read relies on to return
            // the newest entries first.
            var score = new DateTimeOffset(entry.Timestamp).ToUnixTimeMilliseconds();
            var json = JsonSerializer.Serialize(entry, SafeJson.CamelCase);

            // A batch sends both commands together but is not a transaction, so one can succeed
            // while the other fails; the tasks finish only after Execute sends them.
            var batch = _db.CreateBatch();
            // Two entries that serialize to identical JSON are one member, so the second append
            // only updates its score.
            var addTask = batch.SortedSetAddAsync(key, json, score);
            var expireTask = batch.KeyExpireAsync(key, AuditTtl);
            batch.Execute();
            await addTask.ConfigureAwait(false);
            await expireTask.ConfigureAwait(false);

            _logger.LogDebug("Appended audit entry for agent {AgentId} action {Action} in focus {FocusKey}", entry.AgentId, entry.Action, focusKey);
        }

        public async Task<IReadOnlyList<FocusAuditEntry>> GetEntriesAsync(string focusKey, int count = 50, CancellationToken ct = default)
        {
            var key = GetSortedSetKey(focusKey);

            RedisValue[] entries = Array.Empty<RedisValue>();
            int fallThrough = 0;

            try
            {
                // With count 50 this reads ranks 0 to 49 in descending score order, which are the
                // 50 newest entries.
                entries = await _db.SortedSetRangeByRankAsync(key, 0, count - 1, Order.Descending);
            }
            catch (RedisServerException ex) when (ex.Message.Contains("WRONGTYPE"))
            {
                // The flag defers the cleanup until after the try block; any other Redis error
                // still propagates.
                fallThrough = 1;
            }

            if (fallThrough == 1)
            {
                _logger.LogWarning("WRONGTYPE error on audit key {Key}, deleting corrupted key", key);
                // Deleting the key discards whatever value of the other type it held.
                await _db.KeyDeleteAsync(key);
                return Array.Empty<FocusAuditEntry>();
            }

            var result = new List<FocusAuditEntry>(entries.Length);

            foreach (var entry in entries)
            {
                if (!entry.IsNullOrEmpty)
                {
                    try
                    {
                        var obj = JsonSerializer.Deserialize<FocusAuditEntry>(entry.ToString(), SafeJson.CamelCase);
                        if (obj is not null)
                        {
                            result.Add(obj);
                        }
                    }
                    catch (JsonException ex)
                    {
                        // Bad JSON is logged and skipped, so the result can hold fewer entries
                        // than count.
                        _logger.LogWarning(ex, "Failed to deserialize audit entry in focus {FocusKey}", focusKey);
                    }
                }
            }

            return result;
        }

        public async Task<long> GetEntryCountAsync(string focusKey, CancellationToken ct = default)
        {
            var key = GetSortedSetKey(focusKey);

            try
            {
                // A missing key counts as zero entries.
                return await _db.SortedSetLengthAsync(key);
            }
            catch (RedisServerException ex) when (ex.Message.Contains("WRONGTYPE"))
            {
                _logger.LogWarning("WRONGTYPE error on audit key {Key}, deleting corrupted key", key);
                await _db.KeyDeleteAsync(key);
                return 0;
            }
        }

        private static string GetSortedSetKey(string focusKey) => FocusKeys.Audit(focusKey);
    }
}
