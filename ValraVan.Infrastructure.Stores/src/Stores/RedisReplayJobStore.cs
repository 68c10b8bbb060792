/*
 * Stores each replay job as a Redis hash of string fields under a prefixed key. CreateJobAsync
 * writes the fields and sets an expiry. Later updates and increments change fields in place
 * without touching that expiry. ListJobsAsync finds jobs by scanning key names on one server and
 * returns each hash with its id added.
 */
using ValraVan.Application.Abstractions;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Stores;

public class RedisReplayJobStore : IReplayJobStore
{
    private readonly IDatabase _db;
    private readonly IConnectionMultiplexer _redis;
    private const string Prefix = "valravan:replay:";

    public RedisReplayJobStore(IConnectionMultiplexer redis)
    {
        ArgumentNullException.ThrowIfNull(redis);
        _redis = redis;
        _db    = redis.GetDatabase();
    }

    public async Task CreateJobAsync(string jobId, Dictionary<string, string> fields, TimeSpan ttl, CancellationToken ct = default)
    {
        var key = GetKey(jobId);
        // Merges into any existing hash. Fields not in the dictionary keep their values.
        await _db.HashSetAsync(key, fields.Select(f => new HashEntry(f.Key, f.Value)).ToArray());
        await _db.KeyExpireAsync(key, ttl);
    }

    public async Task UpdateFieldsAsync(string jobId, Dictionary<string, string> fields, CancellationToken ct = default)
    {
        var key = GetKey(jobId);
        await _db.HashSetAsync(key, fields.Select(f => new HashEntry(f.Key, f.Value)).ToArray());
    }

    public async Task<Dictionary<string, string>?> GetJobAsync(string jobId, CancellationToken ct = default)
    {
        var key  = GetKey(jobId);
        var data = await _db.HashGetAllAsync(key);
        // Redis does not keep empty hashes, so zero entries means the job is missing or expired.
        if (data.Length == 0) return null;
        return data.ToDictionary(e => e.Name.ToString(), e => e.Value.ToString());
    }

    public async Task<bool> ExistsAsync(string jobId, CancellationToken ct = default)
    {
        return await _db.KeyExistsAsync(GetKey(jobId));
    }

    public async Task<IReadOnlyList<Dictionary<string, string>>> ListJobsAsync(int limit, CancellationToken ct = default)
    {
        // Only the server at the first endpoint is scanned, so jobs held on other servers are not
        // listed.
        var server = _redis.GetServer(_redis.GetEndPoints().First());
        var jobs   = new List<Dictionary<string, string>>();

        // The limit is checked before each fetch, so at most limit jobs are read even though keys
        // arrive in pages of 250.
        await foreach (var key in server.KeysAsync(pattern: $"{Prefix}*", pageSize: 250))
        {
            if (jobs.Count >= limit) break;
            var data = await _db.HashGetAllAsync(key);
            if (data.Length > 0)
            {
                var dict = data.ToDictionary(e => e.Name.ToString(), e => e.Value.ToString());
                // The id is recovered from the key by stripping the prefix, e.g.
                // "valravan:replay:abc" gives "abc". This overwrites any stored "jobId" field.
                dict["jobId"] = key.ToString()[Prefix.Length..];
                jobs.Add(dict);
            }
        }

        return jobs;
    }

    public async Task<long> IncrementFieldAsync(string jobId, string field, long delta, CancellationToken ct = default)
    {
        // Redis increments atomically and treats an absent field as 0. For example, delta 5 on a
        // new field returns 5.
        return await _db.HashIncrementAsync(GetKey(jobId), field, delta);
    }

    public async Task<string?> GetFieldAsync(string jobId, string field, CancellationToken ct = default)
    {
        var val = await _db.HashGetAsync(GetKey(jobId), field);
        // A stored empty string is returned as null, the same as an absent field.
        return val.IsNullOrEmpty ? null : val.ToString();
    }

    private static string GetKey(string jobId) => Prefix + jobId;
}
