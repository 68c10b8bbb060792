namespace ValraVan.AI.Embeddings;

/// <summary>
/// Configuration options for embedding cache.
/// </summary>
public class EmbeddingCacheOptions
{
    /// <summary>
    /// Gets or sets a value indicating whether caching is enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Gets or sets the cache duration for embeddings. Default is 7 days.
    /// </summary>
    public TimeSpan CacheDuration { get; set; } = TimeSpan.FromDays(7);

    /// <summary>
    /// Gets or sets the cache key prefix. Default is "emb".
    /// </summary>
    public string CacheKeyPrefix { get; set; } = "emb";
}
