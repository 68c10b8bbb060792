namespace ValraVan.AI.Embeddings;

/// <summary>
/// Indicates the type of embedding vector used in the system
/// </summary>
public enum EmbeddingType
{
    /// <summary>
    /// Dense vector embedding (default) - continuous floating-point values
    /// </summary>
    Dense = 0,

    /// <summary>
    /// Sparse vector embedding - typically from lexical or SPLADE models
    /// </summary>
    Sparse = 1
}
