namespace ValraVan.AI.Embeddings;

/// <summary>
/// Generic interface for extracting semantic text representations from typed entities.
/// Allows different entity types to define their own text extraction strategy for embeddings.
/// </summary>
/// <typeparam name="T">The type of entity to extract semantic text from</typeparam>
public interface ISemanticTextProvider<in T>
{
    /// <summary>
    /// Extracts semantic text from an entity using domain-specific logic.
    /// The resulting text is used for embedding generation to capture semantic meaning.
    /// </summary>
    /// <param name="entity">The entity to extract semantic text from</param>
    /// <returns>A string containing semantic text suitable for embedding generation</returns>
    string ExtractSemanticText(T entity);
}
