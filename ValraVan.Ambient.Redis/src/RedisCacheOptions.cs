namespace ValraVan.Ambient.Redis;

/// <summary>
/// Configuration for Redis cache backend.
/// </summary>
public class RedisCacheOptions
{
    /// <summary>Redis connection string (e.g., "localhost:6379")</summary>
    public string ConnectionString { get; set; } = "localhost:6379";
    
    /// <summary>Key prefix for all cache entries (namespace isolation)</summary>
    public string KeyPrefix { get; set; } = "ambient";
    
    /// <summary>Default TTL for cache entries when not specified</summary>
    public TimeSpan DefaultTtl { get; set; } = TimeSpan.FromMinutes(5);
    
    /// <summary>Connection timeout in milliseconds</summary>
    public int ConnectTimeoutMs { get; set; } = 5000;
    
    /// <summary>Operation timeout in milliseconds</summary>
    public int SyncTimeoutMs { get; set; } = 1000;
    
    /// <summary>Redis database number (0-15)</summary>
    public int Database { get; set; } = 0;
    
    /// <summary>Whether to abort connection on Redis failure</summary>
    public bool AbortOnConnectFail { get; set; } = false;
    
    /// <summary>Whether to use SSL/TLS connection</summary>
    public bool UseSsl { get; set; } = false;
    
    /// <summary>Instance name placed in front of the key prefix</summary>
    public string? InstanceName { get; set; }
}
