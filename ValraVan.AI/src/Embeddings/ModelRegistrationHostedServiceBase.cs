using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.AI.Embeddings;

/// <summary>
/// Shared base class for hosted services that register an embedding model at startup.
/// Eliminates duplicated StartAsync/StopAsync boilerplate across provider-specific adapters.
/// </summary>
public abstract class ModelRegistrationHostedServiceBase : IHostedService
{
    private readonly IEmbeddingModelRegistry _registry;
    private readonly IEmbeddingService _embeddingService;

    protected ModelRegistrationHostedServiceBase(
        IEmbeddingModelRegistry registry,
        IEmbeddingService embeddingService,
        ILogger logger)
    {
        _registry = registry;
        _embeddingService = embeddingService;
        Logger = logger;
    }

    /// <summary>
    /// Human-readable provider name (e.g., "Ollama", "vLLM", "OpenRouter").
    /// </summary>
    protected abstract string ProviderName { get; }

    /// <summary>
    /// Provider-specific maximum token limit.
    /// </summary>
    protected abstract int MaxTokens { get; }

    /// <summary>
    /// Provider-specific optimal batch size for embedding requests.
    /// </summary>
    protected abstract int OptimalBatchSize { get; }

    protected ILogger Logger { get; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var modelName = _embeddingService.GetModelName();
        // The dimension is taken from the service's report, not from a probe. RegisterModel throws
        // here if the value is zero or negative, which aborts startup.
        var dimension = _embeddingService.GetEmbeddingDimension();

        // This also makes the registered model the registry's active one. If several of these
        // services run, the last one to start wins.
        _registry.RegisterModel(new EmbeddingModelMetadata
        {
            ModelName = modelName,
            Dimension = dimension,
            MaxTokens = MaxTokens,
            Provider = ProviderName,
            Type = EmbeddingType.Dense,
            SupportsBatching = true,
            OptimalBatchSize = OptimalBatchSize,
            RecommendedMetric = "Cosine"
        });

        Logger.LogInformation(
            "Registered {Provider} embedding model: {ModelName} ({Dimension}D)",
            ProviderName, modelName, dimension);

        // The hook runs synchronously, and StartAsync returns a completed task. Any exception the
        // hook throws escapes StartAsync.
        OnModelRegistered(modelName, cancellationToken);

        return Task.CompletedTask;
    }

    /// <summary>
    /// Hook method called after model registration. Override to add custom initialization logic.
    /// </summary>
    /// <param name="modelName">The registered model name.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    protected virtual void OnModelRegistered(string modelName, CancellationToken cancellationToken)
    {
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
