/*
 * Data-only records for setting a cache entry, returning a cached value with a flag for an
 * extended expiry, and reporting a cleanup's deleted count.
 */
namespace ValraVan.Api.Controllers;

public partial record SetCacheRequest
{
    public string AgentId { get; set; } = "default";
    public string Value { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 3600 seconds, which is one hour, when the caller leaves it unset.
    /// </summary>
    public int TtlSeconds { get; set; } = 3600;
    public string DataType { get; set; } = "context";
}

public partial record CacheValueResponse
{
    public string ConversationId { get; init; } = string.Empty;
    public string Key { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
    public bool ExtendedTtl { get; init; }
}

public partial record CleanupResponse
{
    public int DeletedCount { get; init; }
}
