/*
 * Registers the Qdrant semantic backend and its startup collection setup in a service collection
 * through three overloads that all end in the first one. The vector-store overload adds the given
 * store before delegating. The threshold overload turns its two arguments into an options
 * callback.
 */
namespace ValraVan.Ambient.Qdrant.Extensions;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using ValraVan.Ambient.DataSource;
using ValraVan.Storage.Abstractions;

public static class AmbientQdrantExtensions
{
    public static IServiceCollection AddAmbientQdrant(
        this IServiceCollection services,
        Action<QdrantSemanticOptions>? configure = null)
    {
        if (configure != null)
        {
            services.Configure(configure);
        }
        else
        {
            // An empty configure action still makes IOptions<QdrantSemanticOptions> resolvable, so
            // the backend gets the property defaults.
            services.Configure<QdrantSemanticOptions>(_ => { });
        }

        // TryAdd keeps any backend already registered, so a custom registration made earlier wins.
        services.TryAddSingleton<ISemanticStorageBackend, QdrantSemanticBackend>();
        // TryAddEnumerable skips an identical hosted-service registration, so repeated calls start
        // initialization once.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<Microsoft.Extensions.Hosting.IHostedService, QdrantInitializationService>());

        return services;
    }

    public static IServiceCollection AddAmbientQdrant(
        this IServiceCollection services,
        IVectorStore vectorStore,
        Action<QdrantSemanticOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(vectorStore);

        // A store already in the container is kept, and the one passed here is then ignored.
        services.TryAddSingleton(vectorStore);

        return services.AddAmbientQdrant(configure);
    }

    public static IServiceCollection AddAmbientQdrant(
        this IServiceCollection services,
        float scoreThreshold,
        string defaultCollection = "entities")
    {
        return services.AddAmbientQdrant(options =>
        {
            options.ScoreThreshold = scoreThreshold;
            options.DefaultCollection = defaultCollection;
        });
    }
}
