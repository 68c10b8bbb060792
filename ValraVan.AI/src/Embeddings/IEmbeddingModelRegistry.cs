namespace ValraVan.AI.Embeddings;

/// <summary>
/// Interface for managing and validating embedding models in the system.
/// Ensures consistency between embedding dimensions and vector collection configurations.
/// </summary>
public interface IEmbeddingModelRegistry
{
    /// <summary>
    /// Registers a model as known/supported by the system.
    /// </summary>
    /// <param name="metadata">Model metadata including name, dimension, and type</param>
    void RegisterModel(EmbeddingModelMetadata metadata);

    /// <summary>
    /// Gets the currently active model for new embeddings.
    /// </summary>
    /// <returns>Active model metadata</returns>
    /// <exception cref="InvalidOperationException">Thrown if no model is registered</exception>
    EmbeddingModelMetadata GetActiveModel();

    /// <summary>
    /// Gets metadata for a specific model by name.
    /// </summary>
    /// <param name="modelName">Name of the model to retrieve</param>
    /// <returns>Model metadata or null if not found</returns>
    EmbeddingModelMetadata? GetModel(string modelName);

    /// <summary>
    /// Validates that a vector collection is compatible with the active model.
    /// Throws if dimensions don't match or collection already has different embedding structure.
    /// </summary>
    /// <param name="collectionName">Collection name being validated</param>
    /// <param name="vectorDimension">Vector dimension for the collection</param>
    /// <exception cref="InvalidOperationException">Thrown if collection is incompatible with active model</exception>
    void ValidateCompatibility(string collectionName, int vectorDimension);

    /// <summary>
    /// Gets all registered models.
    /// </summary>
    /// <returns>Collection of all registered model metadata</returns>
    IEnumerable<EmbeddingModelMetadata> GetAllModels();
}
