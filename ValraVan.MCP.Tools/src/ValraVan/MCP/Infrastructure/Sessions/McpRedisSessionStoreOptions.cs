namespace ValraVan.MCP.Infrastructure.Sessions;

/// <summary>Settings of the Redis store that keeps MCP session handshakes for migration between instances.</summary>
public sealed class McpRedisSessionStoreOptions
{
    /// <summary>StackExchange.Redis connection string.</summary>
    public string Configuration { get; set; } = "localhost:6379";

    /// <summary>Prefix of every session key.</summary>
    public string KeyPrefix { get; set; } = "mcp:session:";

    /// <summary>How long a stored session stays migratable.</summary>
    public TimeSpan DefaultTtl { get; set; } = TimeSpan.FromHours(2);
}
