namespace ValraVan.Application.Interfaces;

/// <summary>
/// Cache statistics snapshot - immutable.
/// </summary>
public class CacheStatistics
{
    /// <summary>Total entries</summary>
    public long TotalEntries { get; init; }

    /// <summary>Active (non-expired) entries</summary>
    public long ActiveEntries { get; init; }

    /// <summary>Expired entries</summary>
    public long ExpiredEntries { get; init; }

    /// <summary>Total access count across all entries</summary>
    public long TotalAccessCount { get; init; }

    /// <summary>Entries by cache type</summary>
    public Dictionary<string, long> EntriesByType { get; init; } = new();
}
