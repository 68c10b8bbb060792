namespace ValraVan.AI.Embeddings;

/// <summary>
/// Service interface for generating vector embeddings from text.
/// </summary>
public interface IEmbeddingService
{
    /// <summary>
    /// Generates an embedding vector from a text string.
    /// </summary>
    /// <param name="text">Text to generate embedding for</param>
    /// <param name="cancellationToken">Cancellation token for async operations</param>
    /// <returns>Vector representation of the text</returns>
    Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates embedding vectors for multiple text strings.
    /// More efficient than individual calls for batches.
    /// </summary>
    /// <param name="texts">Collection of texts to generate embeddings for</param>
    /// <param name="cancellationToken">Cancellation token for async operations</param>
    /// <returns>Vector representations for each text</returns>
    Task<List<float[]>> GenerateEmbeddingsAsync(List<string> texts, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the dimension size of embeddings produced by this service.
    /// All embeddings from this service must be compared using vectors of this dimension.
    /// </summary>
    /// <returns>Number of dimensions in each embedding vector (e.g., 768, 1536)</returns>
    int GetEmbeddingDimension();

    /// <summary>
    /// Gets the name of the model used for embeddings (e.g., "text-embedding-3-small").
    /// </summary>
    /// <returns>Model identifier</returns>
    string GetModelName();
}
