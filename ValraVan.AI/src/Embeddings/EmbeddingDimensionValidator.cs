using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.AI.Embeddings;

/// <summary>
/// Startup validator that checks embedding-vector dimension consistency
/// BEFORE the application begins serving requests.
///
/// Prevents the subtle runtime failure where:
/// - vector collections are created with dimension X
/// - but the embedding service generates vectors of dimension Y
/// - resulting in "dimension mismatch" exceptions at runtime
///
/// Execution order:
/// 1. Reads the dimension and model name from the embedding service
/// 2. Probes the model and compares the produced vector length
/// 3. Validates configured VectorCollectionConfig dimensions against the model registry
/// 4. Fails-fast with detailed error message if mismatch detected
///
/// Usage:
/// Register via: services.AddHostedService<EmbeddingDimensionValidator>();
/// </summary>
public class EmbeddingDimensionValidator : IHostedService
{
    private readonly IEmbeddingService _embeddingService;
    private readonly IEmbeddingModelRegistry _registry;
    private readonly ILogger<EmbeddingDimensionValidator> _logger;
    /// <summary>
    /// Null means no collection configs were supplied, and the collection checks are skipped. An
    /// empty sequence gives the same result.
    /// </summary>
    private readonly IEnumerable<VectorCollectionConfig>? _collectionConfigs;

    /// <summary>
    /// Initializes a new instance of the <see cref="EmbeddingDimensionValidator"/> class.
    /// </summary>
    /// <param name="embeddingService">The embedding service to validate.</param>
    /// <param name="registry">The embedding model registry.</param>
    /// <param name="logger">The logger instance.</param>
    /// <param name="collectionConfigs">Optional collection configurations to validate.</param>
    public EmbeddingDimensionValidator(
        IEmbeddingService embeddingService,
        IEmbeddingModelRegistry registry,
        ILogger<EmbeddingDimensionValidator> logger,
        IEnumerable<VectorCollectionConfig>? collectionConfigs = null)
    {
        _embeddingService = embeddingService;
        _registry = registry;
        _logger = logger;
        _collectionConfigs = collectionConfigs;
    }

    /// <summary>
    /// Triggered when the application host is ready to start the service.
    /// Validates embedding dimensions before any application traffic is served.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Validate embedding service reports a valid dimension
            var embeddingDim = _embeddingService.GetEmbeddingDimension();
            // When this is a FallbackEmbeddingService, the name joins both providers, but the
            // dimension above comes from the primary only.
            var modelName = _embeddingService.GetModelName();

            _logger.LogInformation(
                "Validating embedding dimensions: {ModelName} produces {Dimension}D vectors",
                modelName, embeddingDim);

            // Runtime probe: generate a test embedding to verify dimension consistency
            try
            {
                // This makes a real provider call during startup. The host's startup cancellation
                // token is passed through, so a slow model can delay startup until that token
                // fires.
                var probeResult = await _embeddingService.GenerateEmbeddingAsync("dimension probe", cancellationToken).ConfigureAwait(false);

                // An example: a service that reports 768 but returns 1024 floats fails here,
                // before any vector is stored.
                if (probeResult.Length != embeddingDim)
                {
                    throw new InvalidOperationException(
                        $"Embedding dimension mismatch: {modelName} configured for {embeddingDim}D " +
                        $"but probe returned {probeResult.Length}D. Update EmbeddingDimension to match the model.");
                }

                _logger.LogInformation(
                    "Embedding probe confirmed: {ModelName} produces {Dimension}D vectors",
                    modelName, probeResult.Length);
            }
            catch (InvalidOperationException)
            {
                // This rethrows any InvalidOperationException, not only the mismatch above. An
                // InvalidOperationException from the provider itself also aborts startup.
                throw; // Always propagate dimension mismatch
            }
            catch (Exception ex)
            {
                // Dimension mismatch is a HARD FAILURE
                // Other errors (model not reachable, timeout, etc.) are logged but not fatal
                _logger.LogWarning(ex, "Embedding probe failed (model may not be available yet) — skipping dimension verification for {ModelName}", modelName);
            }

            // Optionally validate registered collections against the model registry
            if (_collectionConfigs != null)
            {
                // Every collection is checked against the registry's active model, not against
                // embeddingDim. If no model is registered yet, ValidateCompatibility throws and
                // startup is aborted.
                foreach (var collection in _collectionConfigs)
                {
                    _registry.ValidateCompatibility(collection.CollectionName, collection.ExpectedDimension);

                    _logger.LogInformation(
                        "✓ Collection '{Collection}' dimension {Dimension}D matches {ModelName}",
                        collection.CollectionName, collection.ExpectedDimension, modelName);
                }
            }

            _logger.LogInformation(
                "Embedding dimension validation completed successfully for {ModelName} ({Dimension}D)",
                modelName, embeddingDim);
        }
        catch (Exception ex)
        {
            // Rethrowing from StartAsync makes the host fail to start. The log line here records
            // the cause before that happens.
            _logger.LogCritical(ex,
                "CRITICAL: Embedding dimension validation failed! Application startup aborted.");
            throw; // Fail-fast — do not serve requests with mismatched dimensions
        }
    }

    /// <summary>
    /// Triggered when the application host is performing a graceful shutdown.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}

/// <summary>
/// Configuration for a vector collection that requires dimension validation
/// </summary>
public class VectorCollectionConfig
{
    /// <summary>
    /// Gets the collection name (e.g., "rag_fractions")
    /// </summary>
    public string CollectionName { get; init; } = string.Empty;

    /// <summary>
    /// Gets the expected vector dimension for this collection
    /// Must match the embedding model's output dimension
    /// </summary>
    public int ExpectedDimension { get; init; }
}
