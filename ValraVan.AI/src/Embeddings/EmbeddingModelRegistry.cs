using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace ValraVan.AI.Embeddings;

/// <summary>
/// Thread-safe registry for managing embedding models and their metadata.
/// Ensures consistency between:
/// - Embedding models (Ollama, vLLM, etc.)
/// - Vector dimensions
/// - Qdrant collections
/// 
/// Usage:
/// 1. Register models at application startup
/// 2. Query metadata when creating collections or validating compatibility
/// </summary>
public class EmbeddingModelRegistry : IEmbeddingModelRegistry
{
    /// <summary>
    /// Entries are keyed by ModelName. Registering the same name again replaces the earlier
    /// metadata without any error.
    /// </summary>
    private readonly ConcurrentDictionary<string, EmbeddingModelMetadata> _models = new();
    private readonly ILogger<EmbeddingModelRegistry> _logger;
    /// <summary>
    /// This holds the most recently registered model. It is volatile so that readers on other
    /// threads see the latest reference without taking a lock.
    /// </summary>
    private volatile EmbeddingModelMetadata? _activeModel;

    /// <summary>
    /// Initializes a new instance of the <see cref="EmbeddingModelRegistry"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    public EmbeddingModelRegistry(ILogger<EmbeddingModelRegistry> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Registers an embedding model in the registry.
    /// </summary>
    /// <param name="metadata">The model metadata to register.</param>
    public void RegisterModel(EmbeddingModelMetadata metadata)
    {
        if (string.IsNullOrWhiteSpace(metadata.ModelName))
        {
            throw new ArgumentException("Model name cannot be empty", nameof(metadata));
        }

        // Zero and negative dimensions are rejected, so every registered model has a positive
        // vector size.
        if (metadata.Dimension <= 0)
        {
            throw new ArgumentException($"Invalid dimension {metadata.Dimension} for model {metadata.ModelName}", nameof(metadata));
        }

        _models[metadata.ModelName] = metadata;
        // The last call to RegisterModel always becomes the active model, whatever was registered
        // before it.
        _activeModel = metadata;

        _logger.LogInformation(
            "Registered embedding model: {ModelName} ({Dimension}D, {Provider}, {MaxTokens} max tokens)",
            metadata.ModelName, metadata.Dimension, metadata.Provider, metadata.MaxTokens);
    }

    /// <summary>
    /// Gets the currently active embedding model.
    /// </summary>
    public EmbeddingModelMetadata GetActiveModel()
    {
        // The volatile field is read twice here. A concurrent RegisterModel can change it between
        // the null check and the return, but never back to null.
        if (_activeModel == null)
        {
            throw new InvalidOperationException("No embedding model registered. Call RegisterModel() first.");
        }

        return _activeModel;
    }

    /// <summary>
    /// Gets metadata for a specific embedding model.
    /// </summary>
    /// <param name="modelName">The name of the model to retrieve.</param>
    public EmbeddingModelMetadata? GetModel(string modelName)
    {
        return _models.GetValueOrDefault(modelName);
    }

    /// <summary>
    /// Validates that a Qdrant collection's dimension matches the active embedding model.
    /// </summary>
    /// <param name="collectionName">The name of the collection being validated.</param>
    /// <param name="vectorDimension">The expected vector dimension of the collection.</param>
    public void ValidateCompatibility(string collectionName, int vectorDimension)
    {
        // This reads _activeModel several times. If a registration runs concurrently, the compared
        // dimension and the logged model can come from different models.
        if (_activeModel == null)
        {
            throw new InvalidOperationException("No embedding model registered. Call RegisterModel() first.");
        }

        if (_activeModel.Dimension != vectorDimension)
        {
            var message = $"DIMENSION MISMATCH! Collection '{collectionName}' expects {vectorDimension}D vectors, " +
                         $"but active model '{_activeModel.ModelName}' produces {_activeModel.Dimension}D embeddings. " +
                         $"This will cause runtime errors when storing vectors!";

            // This logs the same text as the exception, in structured form, so the fields are
            // searchable even if a caller catches the exception.
            _logger.LogError(
                "DIMENSION MISMATCH! Collection '{CollectionName}' expects {ExpectedDimension}D vectors, " +
                "but active model '{ModelName}' produces {ActualDimension}D embeddings. " +
                "This will cause runtime errors when storing vectors!",
                collectionName, vectorDimension, _activeModel.ModelName, _activeModel.Dimension);

            throw new InvalidOperationException(message);
        }

        _logger.LogInformation(
            "Dimension validation passed: {ModelName} ({Dimension}D) matches collection '{Collection}'",
            _activeModel.ModelName, _activeModel.Dimension, collectionName);
    }

    /// <summary>
    /// Gets all registered embedding models.
    /// </summary>
    public IEnumerable<EmbeddingModelMetadata> GetAllModels()
    {
        // This is a live view of the dictionary values. Enumerating it while another thread
        // registers a model does not throw.
        return _models.Values;
    }
}
