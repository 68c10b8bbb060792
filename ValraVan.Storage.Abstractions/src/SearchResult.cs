namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Result from a vector similarity search.
/// </summary>
public class SearchResult
{
    /// <summary>
    /// Unique identifier of the vector.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <summary>
    /// Similarity score.
    /// Range depends on the metric used.
    /// </summary>
    public double Score { get; init; }

    /// <summary>
    /// The vector record containing ID, embedding, and metadata.
    /// </summary>
    public VectorRecord? Record { get; init; }

    /// <summary>
    /// Optional metadata attached to the result.
    /// </summary>
    public IDictionary<string, object> Metadata { get; init; } = new Dictionary<string, object>();
}
