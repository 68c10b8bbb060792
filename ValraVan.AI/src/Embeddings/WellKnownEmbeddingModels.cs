namespace ValraVan.AI.Embeddings;

/// <summary>
/// Well-known embedding models with their metadata.
/// Used as seeds for the registry.
/// </summary>
public static class WellKnownEmbeddingModels
{
    /// <summary>
    /// Nomic Embed Text - high-quality, open-source, 768D
    /// </summary>
    public static readonly EmbeddingModelMetadata NomicEmbedText = new()
    {
        ModelName = "nomic-embed-text",
        Dimension = 768,
        MaxTokens = 8192,
        Provider = "Ollama",
        Type = EmbeddingType.Dense,
        SupportsBatching = true,
        OptimalBatchSize = 10,
        RecommendedMetric = "Cosine"
    };

    /// <summary>
    /// Snowflake Arctic Embed 335M — enterprise-grade, 1024D
    /// </summary>
    public static readonly EmbeddingModelMetadata SnowflakeArcticEmbed = new()
    {
        ModelName = "snowflake-arctic-embed:335m",
        Dimension = 1024,
        MaxTokens = 8192,
        Provider = "Ollama",
        Type = EmbeddingType.Dense,
        SupportsBatching = true,
        OptimalBatchSize = 10,
        RecommendedMetric = "Cosine"
    };

    /// <summary>
    /// Snowflake Arctic Embed V2 — latest revision, 1024D
    /// </summary>
    public static readonly EmbeddingModelMetadata SnowflakeArcticEmbed2 = new()
    {
        ModelName = "snowflake-arctic-embed2",
        Dimension = 1024,
        MaxTokens = 8192,
        Provider = "Ollama",
        Type = EmbeddingType.Dense,
        SupportsBatching = true,
        OptimalBatchSize = 10,
        RecommendedMetric = "Cosine"
    };
    
    /// <summary>
    /// mxbai-embed-large - 1024D, 512 max tokens
    /// </summary>
    public static readonly EmbeddingModelMetadata MxbaiEmbedLarge = new()
    {
        ModelName = "mxbai-embed-large:latest",
        Dimension = 1024,
        MaxTokens = 512,
        Provider = "Ollama",
        Type = EmbeddingType.Dense,
        SupportsBatching = true,
        OptimalBatchSize = 10,
        RecommendedMetric = "Cosine"
    };
    
    /// <summary>
    /// MiniLM-L6-v2 - Lightning fast, testing/development
    /// </summary>
    public static readonly EmbeddingModelMetadata AllMiniLM = new()
    {
        ModelName = "all-minilm",
        Dimension = 384,
        MaxTokens = 512,
        Provider = "Ollama",
        Type = EmbeddingType.Dense,
        SupportsBatching = true,
        OptimalBatchSize = 20,
        RecommendedMetric = "Cosine"
    };
    
    /// <summary>
    /// OpenAI ada-002 (if using cloud API)
    /// </summary>
    public static readonly EmbeddingModelMetadata OpenAIAda002 = new()
    {
        ModelName = "text-embedding-ada-002",
        Dimension = 1536,
        MaxTokens = 8191,
        Provider = "OpenAI",
        Type = EmbeddingType.Dense,
        SupportsBatching = true,
        OptimalBatchSize = 100,
        RecommendedMetric = "Cosine"
    };

}
