using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace ValraVan.AI.Embeddings;

/// <summary>
/// Registers the embedding model of whichever <see cref="IEmbeddingService"/> the host selected as
/// the registry's active model at startup, so entity vector collections are checked against it.
/// </summary>
public sealed class EntityEmbeddingModelRegistration(
    IEmbeddingModelRegistry registry, IEmbeddingService embeddingService, ILogger<EntityEmbeddingModelRegistration> logger)
    : ModelRegistrationHostedServiceBase(registry, embeddingService, logger)
{
    protected override string ProviderName => "selected";

    protected override int MaxTokens => 512;

    protected override int OptimalBatchSize => 10;
}

/// <summary>Registration of the entity embedding adapter.</summary>
public static class EntityEmbeddingServiceAdapterExtensions
{
    /// <summary>Adds the embedding model registry and the startup registration of the selected embedder's model.</summary>
    public static IServiceCollection AddEntityEmbeddingServiceAdapter(this IServiceCollection services)
    {
        services.TryAddSingleton<IEmbeddingModelRegistry, EmbeddingModelRegistry>();
        services.AddHostedService<EntityEmbeddingModelRegistration>();
        return services;
    }
}
