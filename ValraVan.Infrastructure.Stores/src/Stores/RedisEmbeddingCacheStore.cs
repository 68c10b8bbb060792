/*
 * Caches embedding JSON as plain Redis strings under keys made of the "embedding:cache:" prefix
 * and the caller's key; SetAsync overwrites the value and sets its expiry, GetAsync reads it back,
 * and DeleteAsync removes it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Application.Abstractions;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;
using ValraVan.SharedKernel;

namespace ValraVan.Infrastructure.Stores
{
    public class RedisEmbeddingCacheStore : IEmbeddingCacheStore
    {
        private readonly IDatabase _db;
        private const string CacheKeyPrefix = "embedding:cache:";

        public RedisEmbeddingCacheStore(IConnectionMultiplexer redis)
        {
            ArgumentNullException.ThrowIfNull(redis);
            _db = redis.GetDatabase();
        }

        public async Task<string?> GetAsync(string cacheKey, CancellationToken ct = default)
        {
            var redisKey = CacheKeyPrefix + cacheKey;
            var value = await _db.StringGetAsync(redisKey);
            // A missing key and a stored empty string both come back as null.
            return value.IsNullOrEmpty ? null : value.ToString();
        }

        public async Task SetAsync(string cacheKey, string json, TimeSpan ttl, CancellationToken ct = default)
        {
            var redisKey = CacheKeyPrefix + cacheKey;
            // The given ttl is applied on each write, so rewriting a key restarts its expiry.
            await _db.StringSetAsync(redisKey, json, ttl);
        }

        public async Task DeleteAsync(string cacheKey, CancellationToken ct = default)
        {
            var redisKey = CacheKeyPrefix + cacheKey;
            await _db.KeyDeleteAsync(redisKey);
        }
    }
}
