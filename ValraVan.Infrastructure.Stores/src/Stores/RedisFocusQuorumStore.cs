/*
 * Records one vote per agent for a focus in a Redis hash and reads them all back as a dictionary.
 * Resetting deletes the hash so a new round starts empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

public class RedisFocusQuorumStore : IFocusQuorumStore
{
    private readonly IDatabase _db;
    private static readonly TimeSpan QuorumTtl = TimeSpan.FromDays(1);

    public RedisFocusQuorumStore(IConnectionMultiplexer redis)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _db = redis.GetDatabase();
    }

    public async Task ResetAsync(string focusKey, CancellationToken ct = default)
    {
        var key = FocusKeys.Quorum(focusKey);
        await _db.KeyDeleteAsync(key);
    }

    public async Task CastVoteAsync(string focusKey, string agentId, string vote, CancellationToken ct = default)
    {
        var key = FocusKeys.Quorum(focusKey);
        
        var batch = _db.CreateBatch();
        // The hash field is the agent id, so a repeated vote by the same agent replaces its
        // earlier one rather than adding another.
        var setTask = batch.HashSetAsync(key, (RedisValue)agentId, (RedisValue)vote);
        // Each vote pushes the one-day expiry forward. Both commands are pipelined in one batch,
        // not run as a transaction.
        var expireTask = batch.KeyExpireAsync(key, QuorumTtl);
        batch.Execute();
        await setTask;
        await expireTask;
    }

    public async Task<Dictionary<string, string>> GetAllVotesAsync(string focusKey, CancellationToken ct = default)
    {
        var key = FocusKeys.Quorum(focusKey);
        // A missing key gives an empty array, and so an empty dictionary.
        var entries = await _db.HashGetAllAsync(key);
        
        var dict = new Dictionary<string, string>(entries.Length);
        foreach (var entry in entries)
        {
            dict[entry.Name.ToString()] = entry.Value.ToString();
        }
        
        return dict;
    }
}
