using StackExchange.Redis;

namespace ValraVan.Tests.Infrastructure.Stores;

/// <summary>A connection to the real redis-server on 127.0.0.1:6379, on a database of its own (14).</summary>
internal static class RedisTestDb
{
    public const int Database = 14;

    private static readonly Lazy<IConnectionMultiplexer> s_redis = new(() =>
        ConnectionMultiplexer.Connect($"127.0.0.1:6379,defaultDatabase={Database},abortConnect=false,connectTimeout=2000"));

    public static IConnectionMultiplexer Redis => s_redis.Value;

    public static string NewId(string what) => $"t-{what}-{Guid.NewGuid():N}";
}
