/*
 * Tracks each user's agent credit spending in Redis over a sliding time window, and issues
 * time-limited leases that bind a user to an agent. TrySpendAndLeaseAsync runs one Lua script that
 * prunes old spend entries and checks both the budget and the concurrent-lease cap. The same
 * script then writes the spend, the lease JSON, the user's lease-set entry and the agent-to-lease
 * lookup together. GetCreditsAsync recomputes usage from the same sorted set, and
 * ReleaseLeaseAsync deletes the lease, its set entry and its reverse lookup. Lease expiry relies
 * on key TTLs, so stale IDs in the user lease set are removed lazily when credits are read or a
 * lease is attempted.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;
using ValraVan.Application.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.Infrastructure.Stores;

/// <summary>
/// Redis-backed implementation of <see cref="IAgentCreditLedger"/>.
/// 
/// Data model:
///   agent:credits:{userId}             sorted set  (score = timestamp ms, member = "{leaseId}:{weight}")
///   agent:lease:{leaseId}              string      (lease JSON, TTL = timeout period)
///   agent:leases:user:{userId}         set         (active lease IDs for the user)
///   agent:lease:agent:{agentId}        string      (leaseId, reverse lookup, TTL = timeout period)
///   agent:reclaim:{agentId}            string      (reclaim flag, TTL = reclaim TTL)
///
/// Credit spending is atomic via a Lua script to avoid race conditions.
/// </summary>
public class RedisAgentCreditLedger : IAgentCreditLedger
{
    private readonly IDatabase _db;
    private readonly AgentTierOptions _options;
    private readonly ILogger<RedisAgentCreditLedger> _logger;

    /// <summary>
    /// Runs atomically in Redis, so the budget check, the borrow check and the writes cannot
    /// interleave with another spend for the same user. Weight is taken from the text after the
    /// colon in each member. Stale lease IDs are detected with a hard-coded 'agent:lease:' prefix,
    /// which must match the KEYS[2] format. Example: budget 10.00, used 7.50, weight 3.00 gives
    /// 10.5 &gt; 10, so it returns 'insufficient_credits:2.5'.
    /// </summary>
    const string CheckAndLeaseLua = @"
        -- Prune expired credit entries
        redis.call('ZREMRANGEBYSCORE', KEYS[1], '0', ARGV[2])

        -- Sum current credit usage
        local members = redis.call('ZRANGE', KEYS[1], '0', '-1')
        local used = 0
        for _, m in ipairs(members) do
            local w = string.match(m, ':(.+)$')
            if w then used = used + tonumber(w) end
        end

        -- Check credit budget
        local tierWeight = tonumber(ARGV[3])
        local budget = tonumber(ARGV[4])
        if used + tierWeight > budget then
            return 'insufficient_credits:' .. tostring(budget - used)
        end

        -- Check max concurrent borrows
        for _, id in ipairs(redis.call('SMEMBERS', KEYS[3])) do
            if redis.call('EXISTS', 'agent:lease:' .. id) == 0 then
                redis.call('SREM', KEYS[3], id)
            end
        end
        local active = redis.call('SCARD', KEYS[3])
        local maxBorrows = tonumber(ARGV[5])
        if active >= maxBorrows then
            return 'max_borrows_reached'
        end

        -- Spend credit
        redis.call('ZADD', KEYS[1], ARGV[1], ARGV[6])

        -- Create lease with TTL
        redis.call('SET', KEYS[2], ARGV[7], 'EX', ARGV[8])

        -- Track active lease
        redis.call('SADD', KEYS[3], ARGV[9])

        -- Reverse lookup: agent → leaseId (same TTL as lease)
        redis.call('SET', KEYS[4], ARGV[9], 'EX', ARGV[8])

        return 'ok:' .. tostring(budget - used - tierWeight)
    ";

    /// <summary>
    /// Reads and deletes inside one script, so only one of several concurrent callers can receive
    /// the flag value.
    /// </summary>
    const string GetAndDeleteLua = @"
        local v = redis.call('GET', KEYS[1])
        if v then redis.call('DEL', KEYS[1]) end
        return v
    ";

    public RedisAgentCreditLedger(
        IConnectionMultiplexer redis,
        IOptions<AgentTierOptions> options,
        ILogger<RedisAgentCreditLedger> logger)
    {
        ArgumentNullException.ThrowIfNull(redis);

        _db = redis.GetDatabase();
        // A null options wrapper falls back to default AgentTierOptions instead of failing.
        _options = options?.Value ?? new AgentTierOptions();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // -----------------------------------------------------------------------
    // IAgentCreditLedger
    // -----------------------------------------------------------------------

    public async Task<CreditStatus> GetCreditsAsync(string userId, CancellationToken ct)
    {
        var userKey = $"agent:credits:{userId}";
        var leaseSetKey = $"agent:leases:user:{userId}";
        // Window start in epoch milliseconds; with WindowSeconds 3600 it is now minus 3,600,000
        // ms, and entries scored at or below it were pruned.
        var windowStart = DateTimeOffset.UtcNow.AddSeconds(-_options.WindowSeconds).ToUnixTimeMilliseconds();

        // Prune expired entries
        await _db.SortedSetRemoveRangeByScoreAsync(userKey, 0, windowStart);

        // Calculate used credits
        var members = await _db.SortedSetRangeByScoreAsync(
            userKey, windowStart, double.PositiveInfinity, Exclude.None, Order.Ascending);

        decimal used = 0;
        foreach (var member in members)
        {
            // Members have the form leaseId:weight, and the last segment is the weight, so
            // "abc...:2.50" adds 2.50. Members that fail to parse add nothing.
            var parts = member.ToString().Split(':');
            if (parts.Length >= 2 && decimal.TryParse(parts[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out var w))
                used += w;
        }

        // Earliest-expiry: find the oldest entry timestamp within the window
        var oldestEntry = await _db.SortedSetRangeByScoreWithScoresAsync(
            userKey, double.NegativeInfinity, double.PositiveInfinity, Exclude.None, Order.Ascending, 0, 1);
        DateTime? windowExpires = null;
        if (oldestEntry.Length > 0)
        {
            // The oldest remaining spend frees its weight once it leaves the window; a score of
            // 1,000,000 ms with a 3600 s window gives 4,600,000 ms. This stays null when the set
            // is empty.
            var oldestMs = (long)oldestEntry[0].Score;
            var expiresAt = DateTimeOffset.FromUnixTimeMilliseconds(oldestMs + _options.WindowSeconds * 1000L);
            windowExpires = expiresAt.UtcDateTime;
        }

        // Load active leases
        var leaseIds = await _db.SetMembersAsync(leaseSetKey);
        var leases = new List<LeaseRecord>();
        // Each lease is read separately. IDs whose lease key has expired via TTL are removed from
        // the set so later reads skip them.
        foreach (var lid in leaseIds)
        {
            var record = await GetLeaseAsync(lid.ToString(), ct);
            if (record is not null) leases.Add(record);
            else
            {
                // Lease expired via TTL — clean up stale set entry
                await _db.SetRemoveAsync(leaseSetKey, lid);
            }
        }

        // Remaining is DefaultBudget minus used, with no floor at zero.
        return new CreditStatus(
            used,
            _options.DefaultBudget - used,
            _options.DefaultBudget,
            windowExpires,
            leases);
    }

    public async Task<LeaseResult> TrySpendAndLeaseAsync(
        string userId, string agentId, decimal tierWeight, string focusKey,
        int timeoutSeconds, CancellationToken ct)
    {
        // The "N" format is 32 hex digits with no hyphens or colons, which keeps the
        // leaseId:weight member split unambiguous.
        var leaseId = Guid.NewGuid().ToString("N");
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var windowStart = nowMs - (_options.WindowSeconds * 1000L);

        // Serialized as the lease value; TimeoutAt mirrors the TTL passed as ARGV[8].
        var record = new LeaseRecord
        {
            LeaseId = leaseId,
            AgentId = agentId,
            BorrowerId = userId,
            FocusKey = focusKey,
            TierWeight = tierWeight,
            IssuedAt = DateTime.UtcNow,
            TimeoutAt = DateTime.UtcNow.AddSeconds(timeoutSeconds)
        };
        var json = JsonSerializer.Serialize(record, SafeJson.CamelCase);

        // Order must match the KEYS indices the script uses.
        var keys = new RedisKey[]
        {
            $"agent:credits:{userId}",       // KEYS[1] — credit sorted set
            $"agent:lease:{leaseId}",         // KEYS[2] — lease string
            $"agent:leases:user:{userId}",    // KEYS[3] — user's active lease set
            $"agent:lease:agent:{agentId}"    // KEYS[4] — reverse lookup
        };
        // Weight and budget are formatted with two decimals and the invariant culture so Lua's
        // tonumber parses them. The ARGV[6] member embeds the unique leaseId, so two spends with
        // equal weight stay separate sorted-set entries.
        var values = new RedisValue[]
        {
            nowMs,                                                  // ARGV[1]
            windowStart,                                            // ARGV[2]
            tierWeight.ToString("F2", CultureInfo.InvariantCulture), // ARGV[3]
            _options.DefaultBudget.ToString("F2", CultureInfo.InvariantCulture), // ARGV[4]
            _options.MaxConcurrentBorrows,                          // ARGV[5]
            $"{leaseId}:{tierWeight:F2}",                           // ARGV[6]
            json,                                                   // ARGV[7]
            timeoutSeconds,                                         // ARGV[8]
            leaseId                                                 // ARGV[9]
        };

        // A nil script reply casts to null, which the first case handles.
        var result = (string?)(await _db.ScriptEvaluateAsync(CheckAndLeaseLua, keys, values));

        switch (result)
        {
            case null:
                return new LeaseResult(
                    false, null, null, 0m, 0m, "Lua script returned null");

            case var okResult when okResult.StartsWith("ok:", StringComparison.Ordinal):
            {
                // For "ok:7.5" this parses 7.5 as the credits left after this spend.
                var remainingStr = okResult[3..]; // skip "ok:"
                var remaining = decimal.Parse(remainingStr, NumberStyles.Float, CultureInfo.InvariantCulture);

                _logger.LogInformation(
                    "Lease {LeaseId} issued: {UserId} -> {AgentId} (weight={Weight}, remaining={Remaining})",
                    leaseId, userId, agentId, tierWeight, remaining);

                return new LeaseResult(true, leaseId, agentId, tierWeight, remaining, null);
            }

            case var insufficient when insufficient.StartsWith("insufficient_credits:", StringComparison.Ordinal):
                // Parses the text after the first colon; the value can be negative when earlier
                // spends already exceed the current budget.
                return new LeaseResult(false, null, null, 0m, 0m,
                    $"Insufficient credits ({decimal.Parse(insufficient[(insufficient.IndexOf(':') + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture):F2} remaining, need {tierWeight:F2})");

            // The script checks the cap only after the budget, so a user short of credits sees the
            // credit message even when the cap is also hit.
            case "max_borrows_reached":
                return new LeaseResult(
                    false, null, null, 0m, 0m,
                    $"Max concurrent borrows ({_options.MaxConcurrentBorrows}) reached");

            default:
                return new LeaseResult(
                    false, null, null, 0m, 0m,
                    $"Unknown result: {result}");
        }
    }

    /// <summary>
    /// The record is read first because deleting the reverse lookup needs its AgentId. If the lease
    /// has already expired, that lookup was set with the same TTL in the same script. Releasing
    /// does not return credit; the spend entry stays in the sorted set until it leaves the window.
    /// </summary>
    public async Task ReleaseLeaseAsync(string leaseId, string userId, CancellationToken ct)
    {
        // Look up the lease record so we can delete the reverse lookup too
        var record = await GetLeaseAsync(leaseId, ct);

        await _db.KeyDeleteAsync($"agent:lease:{leaseId}");
        await _db.SetRemoveAsync($"agent:leases:user:{userId}", leaseId);

        if (record is not null)
            await _db.KeyDeleteAsync($"agent:lease:agent:{record.AgentId}");

        _logger.LogInformation("Lease {LeaseId} released for user {UserId}", leaseId, userId);
    }

    /// <summary>
    /// Overwrites any existing flag and restarts its TTL; the stored value is the owner's user ID.
    /// </summary>
    public async Task SetReclaimAsync(string agentId, string ownerUserId, int reclaimTtlSeconds, CancellationToken ct)
    {
        await _db.StringSetAsync(
            $"agent:reclaim:{agentId}",
            ownerUserId,
            TimeSpan.FromSeconds(reclaimTtlSeconds));

        _logger.LogInformation("Reclaim flag set for agent {AgentId} by owner {OwnerId}", agentId, ownerUserId);
    }

    public async Task<string?> CheckAndClearReclaimAsync(string agentId, CancellationToken ct)
    {
        var keys = new RedisKey[] { $"agent:reclaim:{agentId}" };
        // Returns the owner ID at most once per flag, because the script deletes the key in the
        // same step.
        var result = await _db.ScriptEvaluateAsync(GetAndDeleteLua, keys);

        return result.IsNull ? null : result.ToString();
    }

    // -----------------------------------------------------------------------
    // Query helpers
    // -----------------------------------------------------------------------

    public async Task<LeaseRecord?> GetLeaseAsync(string leaseId, CancellationToken ct)
    {
        var leaseJson = await _db.StringGetAsync($"agent:lease:{leaseId}");
        // Released and TTL-expired leases both read as missing and give null.
        if (leaseJson.IsNullOrEmpty) return null;

        return JsonSerializer.Deserialize<LeaseRecord>(leaseJson.ToString(), SafeJson.CamelCase);
    }

    public async Task<IReadOnlyList<LeaseRecord>> GetActiveLeasesByUserAsync(
        string userId, CancellationToken ct)
    {
        // Unlike GetCreditsAsync, this skips stale IDs but leaves them in the set.
        var leaseIds = await _db.SetMembersAsync($"agent:leases:user:{userId}");
        var leases = new List<LeaseRecord>();
        foreach (var lid in leaseIds)
        {
            var record = await GetLeaseAsync(lid.ToString(), ct);
            if (record is not null) leases.Add(record);
        }
        return leases;
    }

    public async Task<string?> GetLeaseIdByAgentAsync(string agentId, CancellationToken ct)
    {
        // The lookup key shares the lease TTL and is deleted on release, so null means no live
        // lease is recorded for this agent.
        var val = await _db.StringGetAsync($"agent:lease:agent:{agentId}");
        return val.IsNullOrEmpty ? null : val.ToString();
    }
}
