namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Information about a vector collection.
/// </summary>
public class CollectionInfo
{
    /// <summary>
    /// Name of the collection.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Dimension of vectors in this collection.
    /// </summary>
    public int Dimension { get; init; }

    /// <summary>
    /// Number of vectors stored in the collection.
    /// </summary>
    public long VectorCount { get; init; }

    /// <summary>
    /// Similarity metric used for searches.
    /// </summary>
    public SimilarityMetric Metric { get; init; }

    /// <summary>
    /// Optional metadata about the collection.
    /// </summary>
    public IDictionary<string, object> Metadata { get; init; } = new Dictionary<string, object>();
}
