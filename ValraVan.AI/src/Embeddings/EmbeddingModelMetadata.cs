namespace ValraVan.AI.Embeddings;

/// <summary>
/// Metadata about an embedding model and its vector characteristics.
/// This metadata MUST match between:
/// - The embedding provider (Ollama, vLLM, etc.)
/// - Qdrant collection configuration
/// - Vector storage format
/// </summary>
public class EmbeddingModelMetadata
{
    /// <summary>
    /// Gets the unique identifier for this embedding model.
    /// Example: "nomic-embed-text", "text-embedding-ada-002"
    /// </summary>
    public string ModelName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the vector dimension produced by this model.
    /// Examples: 768 (nomic), 1536 (ada-002), 3072 (text-embedding-3-large)
    /// CRITICAL for compatibility checking!
    /// </summary>
    public int Dimension { get; init; }

    /// <summary>
    /// Gets the maximum number of tokens this model can process in a single request.
    /// </summary>
    public int MaxTokens { get; init; }

    /// <summary>
    /// Gets the model provider identifier.
    /// Examples: "Ollama", "OpenAI", "vLLM", "TEI"
    /// </summary>
    public string Provider { get; init; } = string.Empty;

    /// <summary>
    /// Gets whether this model supports batch embedding requests.
    /// </summary>
    public bool SupportsBatching { get; init; } = true;

    /// <summary>
    /// Gets the optimal batch size for this model.
    /// </summary>
    public int OptimalBatchSize { get; init; } = 10;

    /// <summary>
    /// Gets the recommended distance metric for this model's vectors in Qdrant.
    /// </summary>
    public string RecommendedMetric { get; init; } = "Cosine";

    /// <summary>
    /// Gets the type of embedding produced by this model.
    /// </summary>
    public EmbeddingType Type { get; init; }

    /// <summary>
    /// Additional provider-specific metadata.
    /// </summary>
    public Dictionary<string, object> AdditionalMetadata { get; init; } = new();
}
