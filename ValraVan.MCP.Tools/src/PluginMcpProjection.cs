/*
 * Plain result shapes with init-only properties, set once at construction and read afterwards.
 * Strings default to empty and lists to empty lists, so a missing value reads as "" or [] rather
 * than null. Properties typed as nullable are the optional ones, and their null means "not set".
 */
using System;
using System.Collections.Generic;

namespace ValraVan.MCP.Tools.McpTools;

public class PluginListResult
{
    public List<PluginInfo> Plugins { get; init; } = [];
}

public class PluginInfo
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public List<string> Operations { get; init; } = [];
    public string DefaultScope { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so it has three states: null means no health value was recorded, which is distinct
    /// from an explicit false.
    /// </summary>
    public bool? IsHealthy { get; init; }
}

public class PluginToolResult
{
    public bool Success { get; init; }
    public string Type { get; init; } = string.Empty;
    public string Plugin { get; init; } = string.Empty;
    public string Operation { get; init; } = string.Empty;
    public long DurationMs { get; init; }
    public string? Error { get; init; }
    public string? Scope { get; init; }
    /// <summary>
    /// Item and Items are both nullable, so one result can carry a single item, a list of items, or
    /// neither.
    /// </summary>
    public string? Item { get; init; }
    public List<string>? Items { get; init; }
    public int? TotalCount { get; init; }
    /// <summary>
    /// Page and PageSize are not nullable, so a result with no paging reports 0 for both. HasMore
    /// and NextPageToken describe whether a further page exists.
    /// </summary>
    public int Page { get; init; }
    public int PageSize { get; init; }
    public bool HasMore { get; init; }
    public string? NextPageToken { get; init; }
    public string? CacheKey { get; init; }
    public int? CachedCount { get; init; }
    public string? TaskId { get; init; }
    public string? TaskStatus { get; init; }
}

public class ScopeRequestResult
{
    public bool Granted { get; init; }
    public string? ExpansionId { get; init; }
    /// <summary>
    /// ExpiresAt stays null when nothing expires or the request failed. Check Granted and Error
    /// instead of reading this as a failure signal.
    /// </summary>
    public DateTime? ExpiresAt { get; init; }
    public string? Error { get; init; }
}

public class CacheListResult
{
    public List<CacheEntryInfo> Entries { get; init; } = [];
}

public class CacheEntryInfo
{
    public string Key { get; init; } = string.Empty;
    public string Plugin { get; init; } = string.Empty;
    public string Operation { get; init; } = string.Empty;
    public string Scope { get; init; } = string.Empty;
    /// <summary>
    /// ItemCount is a plain int, so an entry with no recorded count reads as 0.
    /// </summary>
    public int ItemCount { get; init; }
    public DateTime CreatedAt { get; init; }
}
