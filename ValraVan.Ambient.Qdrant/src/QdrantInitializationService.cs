/*
 * Creates a fixed set of vector collections when the host starts, so later semantic storage calls
 * find them. StartAsync opens a DI scope and resolves the vector store and the embedding service
 * from it. It asks the embedding service for the vector size to use for each collection it
 * creates. If either service is missing, setup ends quietly. Each collection is checked and
 * created on its own. No exception reaches the host, so the application starts even when the
 * vector store is unreachable or setup fails.
 */
namespace ValraVan.Ambient.Qdrant;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ValraVan.AI.Embeddings;
using ValraVan.Storage.Abstractions;

public class QdrantInitializationService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<QdrantInitializationService> _logger;

    public QdrantInitializationService(
        IServiceProvider serviceProvider,
        ILogger<QdrantInitializationService> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Qdrant initialization starting...");

        try
        {
            // The scope lets scoped registrations of the store or embedding service be resolved
            // here; it and what it created are disposed once setup ends.
            using var scope = _serviceProvider.CreateScope();
            await InitializeQdrantAsync(scope.ServiceProvider, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Qdrant initialization completed successfully");
        }
        catch (Exception ex)
        {
            // This also catches the rethrow from InitializeQdrantAsync's outer catch, so every
            // failure ends as a log entry.
            _logger.LogError(ex, "Qdrant initialization failed. Vector features may not work correctly.");
            // Don't throw - allow app to start even if Qdrant setup fails
        }
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private async Task InitializeQdrantAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        // GetService returns null rather than throwing when no store is registered, which turns
        // the whole step into a no-op.
        var vectorStore = services.GetService<IVectorStore>();
        if (vectorStore == null)
        {
            _logger.LogDebug("Vector store not configured, skipping Qdrant initialization");
            return;
        }

        var embeddingService = services.GetService<IEmbeddingService>();
        if (embeddingService == null)
        {
            _logger.LogWarning("Embedding service not configured, cannot determine vector dimension for Qdrant");
            return;
        }

        try
        {
            _logger.LogInformation("Checking Qdrant collections...");

            // The size comes from the embedding service, so created collections match the vectors
            // it produces; if it reports 384, each missing collection is created for 384-float
            // vectors.
            var dimension = embeddingService.GetEmbeddingDimension();
            _logger.LogDebug("Using embedding dimension: {Dimension}", dimension);

            var collections = new[]
            {
                "experiences",
                "memories",
                "focuses",
                "focus_items",
                "coherence_digests"
            };

            foreach (var collection in collections)
            {
                // The per-collection try keeps one failure from stopping the rest: if creating
                // "memories" throws, it is logged and the loop goes on to "focuses".
                try
                {
                    var exists = await vectorStore.CollectionExistsAsync(collection, cancellationToken).ConfigureAwait(false);
                    // An existing collection is left as it is, whatever dimension it was created
                    // with.
                    if (!exists)
                    {
                        _logger.LogInformation("Creating Qdrant collection: {Collection} (dimension={Dimension})", 
                            collection, dimension);
                        await vectorStore.CreateCollectionAsync(
                            collection,
                            dimension,
                            SimilarityMetric.Cosine,
                            cancellationToken).ConfigureAwait(false);
                    }
                    else
                    {
                        _logger.LogDebug("Qdrant collection already exists: {Collection}", collection);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to initialize Qdrant collection: {Collection}", collection);
                }
            }

            _logger.LogInformation("Qdrant initialization completed");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize Qdrant collections");
            // This rethrow covers errors outside the loop, such as from GetEmbeddingDimension;
            // StartAsync catches and logs it again.
            throw;
        }
    }
}
