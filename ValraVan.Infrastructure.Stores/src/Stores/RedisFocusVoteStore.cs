/*
 * Keeps a signed tally per finding for a focus in a Redis hash, changed by atomic increments and
 * expiring 30 days after the last increment.
 */
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed vote store. HINCRBY atomic.
/// </summary>
public class RedisFocusVoteStore : IFocusVoteStore
{
    private readonly IDatabase _db;
    private static readonly TimeSpan VoteTtl = TimeSpan.FromDays(30);

    public RedisFocusVoteStore(IConnectionMultiplexer redis)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
    }

    public async Task<long> IncrementAsync(string focusKey, string findingId, long delta, CancellationToken ct = default)
    {
        var key = FocusKeys.Votes(focusKey);
        var batch = _db.CreateBatch();

        // HINCRBY starts a missing field at 0. With a field at 2, a delta of -3 returns -1, so a
        // negative delta lowers the count.
        var incrTask = batch.HashIncrementAsync(key, findingId, delta);
        var expireTask = batch.KeyExpireAsync(key, VoteTtl);

        batch.Execute();
        await expireTask;
        return await incrTask;
    }

    public async Task<Dictionary<string, long>> GetAllAsync(string focusKey, CancellationToken ct = default)
    {
        var key = FocusKeys.Votes(focusKey);
        try
        {
            var entries = await _db.HashGetAllAsync(key);

            var dict = new Dictionary<string, long>(entries.Length);
            foreach (var entry in entries)
            {
                // Fields whose value does not parse as a long are left out instead of failing the
                // whole read.
                if (!entry.Value.IsNullOrEmpty && entry.Value.TryParse(out long val))
                {
                    dict[entry.Name.ToString()] = val;
                }
            }
            return dict;
        }
        catch (RedisServerException ex) when (ex.Message.Contains("WRONGTYPE"))
        {
            // A key holding another Redis type is deleted so later increments can recreate it as a
            // hash, and the read reports no votes.
            await _db.KeyDeleteAsync(key);
            return new Dictionary<string, long>();
        }
    }

    public async Task DeleteAsync(string focusKey, CancellationToken ct = default)
    {
        await _db.KeyDeleteAsync(FocusKeys.Votes(focusKey));
    }
}
