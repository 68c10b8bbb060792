using System.Text.Json;

namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// Unified result type for all plugin operations.
/// Returned by QueryAsync, MutateAsync, StreamAsync, etc.
/// </summary>
public record PluginResult
{
    /// <summary>
    /// Whether the operation succeeded.
    /// </summary>
    public bool Success { get; init; }

    /// <summary>
    /// Error message if operation failed.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>
    /// Error code for programmatic handling.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>
    /// Result type (item, collection, cached, async).
    /// </summary>
    public PluginResultType Type { get; init; } = PluginResultType.Item;

    /// <summary>
    /// Single item result (when Type == Item).
    /// </summary>
    public JsonDocument? Item { get; init; }

    /// <summary>
    /// Collection of items (when Type == Collection).
    /// </summary>
    public List<JsonDocument>? Items { get; init; }

    /// <summary>
    /// Total count for pagination.
    /// </summary>
    public int? TotalCount { get; init; }

    /// <summary>
    /// Current page number.
    /// </summary>
    public int Page { get; init; }

    /// <summary>
    /// Page size.
    /// </summary>
    public int PageSize { get; init; }

    /// <summary>
    /// Whether there are more results.
    /// </summary>
    public bool HasMore { get; init; }

    /// <summary>
    /// Next page token for cursor-based pagination.
    /// </summary>
    public string? NextPageToken { get; init; }

    /// <summary>
    /// Previous page token.
    /// </summary>
    public string? PrevPageToken { get; init; }

    /// <summary>
    /// Cache key if served from cache.
    /// </summary>
    public string? CacheKey { get; init; }

    /// <summary>
    /// Number of items from cache.
    /// </summary>
    public int? CachedCount { get; init; }

    /// <summary>
    /// Task ID for async operations.
    /// </summary>
    public string? TaskId { get; init; }

    /// <summary>
    /// Task status for async operations.
    /// </summary>
    public PluginTaskStatus? TaskStatus { get; init; }

    /// <summary>
    /// Estimated duration for async operations.
    /// </summary>
    public TimeSpan? EstimatedDuration { get; init; }

    /// <summary>
    /// Scope where the operation was performed.
    /// </summary>
    public Scope Scope { get; init; } = Scope.Public;

    /// <summary>
    /// Scope ID.
    /// </summary>
    public string? ScopeId { get; init; }

    /// <summary>
    /// Duration of the operation.
    /// </summary>
    public TimeSpan Duration { get; init; }

    /// <summary>
    /// Plugin that handled this operation.
    /// </summary>
    public string PluginName { get; init; } = string.Empty;

    /// <summary>
    /// Operation that was performed.
    /// </summary>
    public PluginOperation Operation { get; init; }

    // ===========================================================================
    // FACTORY METHODS
    // ===========================================================================

    /// <summary>
    /// Create a successful result with a single item.
    /// </summary>
    public static PluginResult Ok(JsonDocument item, string pluginName, PluginOperation operation, TimeSpan duration) =>
        new()
        {
            Success = true,
            Type = PluginResultType.Item,
            Item = item,
            PluginName = pluginName,
            Operation = operation,
            Duration = duration
        };

    /// <summary>
    /// Create a successful result with a collection.
    /// </summary>
    public static PluginResult Collection(
        List<JsonDocument> items,
        int? totalCount,
        int page,
        int pageSize,
        string? nextPageToken,
        string pluginName,
        PluginOperation operation,
        TimeSpan duration) =>
        new()
        {
            Success = true,
            Type = PluginResultType.Collection,
            Items = items,
            TotalCount = totalCount,
            Page = page,
            PageSize = pageSize,
            HasMore = nextPageToken != null,
            NextPageToken = nextPageToken,
            PluginName = pluginName,
            Operation = operation,
            Duration = duration
        };

    /// <summary>
    /// Create a result that points at cached data instead of carrying it. Item and Items stay null,
    /// so consumers look the data up by CacheKey. CachedCount is the number of items stored under
    /// that key, and TotalCount stays null.
    /// </summary>
    public static PluginResult Cached(string cacheKey, int cachedCount, string pluginName, PluginOperation operation, TimeSpan duration) =>
        new()
        {
            Success = true,
            Type = PluginResultType.Cached,
            CacheKey = cacheKey,
            CachedCount = cachedCount,
            PluginName = pluginName,
            Operation = operation,
            Duration = duration
        };

    /// <summary>
    /// Create a pending result for work that continues after this call returns. Success is true
    /// here because the task was accepted, not because it finished. TaskStatus is always Pending.
    /// Duration is never set and stays at TimeSpan.Zero, so callers should read EstimatedDuration,
    /// which may be null when no estimate exists. No Item or Items are carried, and HasMore stays
    /// false.
    /// </summary>
    public static PluginResult Async(string taskId, TimeSpan? estimatedDuration, string pluginName, PluginOperation operation) =>
        new()
        {
            Success = true,
            Type = PluginResultType.Async,
            TaskId = taskId,
            TaskStatus = PluginTaskStatus.Pending,
            EstimatedDuration = estimatedDuration,
            PluginName = pluginName,
            Operation = operation
        };

    /// <summary>
    /// Create a failed result. This is the only factory that sets Success to false, and it always
    /// pairs it with Type Error. Item, Items and the paging fields stay at their defaults. Scope
    /// stays Public and ScopeId stays null, as in every factory, unless a caller overrides them
    /// with a with-expression.
    /// </summary>
    public static PluginResult Fail(string error, string? errorCode, string pluginName, PluginOperation operation, TimeSpan duration) =>
        new()
        {
            Success = false,
            Type = PluginResultType.Error,
            Error = error,
            ErrorCode = errorCode,
            PluginName = pluginName,
            Operation = operation,
            Duration = duration
        };
}
