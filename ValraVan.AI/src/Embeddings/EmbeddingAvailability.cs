namespace ValraVan.AI.Embeddings;

/// <summary>
/// Result returned by <see cref="IEmbeddingCache.GetAvailability"/>.
/// <para>
/// When <see cref="UnavailableReason"/> is <c>null</c>, the cache is fully operational.
/// When set, it describes the condition that prevented the cache from writing embeddings.
/// </para>
/// </summary>
/// <param name="UnavailableReason">
/// A human-readable reason why the cache is unavailable, or <c>null</c> when fully available.
/// </param>
public sealed record EmbeddingAvailability(string? UnavailableReason);
