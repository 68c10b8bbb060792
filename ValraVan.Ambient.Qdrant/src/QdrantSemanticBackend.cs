/*
 * Adapts a generic vector store to the semantic storage backend contract. Each call targets one
 * collection, named by the caller or taken from the default in options. When AutoCreateCollections
 * is on, writes first create a missing target collection, sized from the incoming vector. Reads
 * and deletes check that the collection exists and return empty results, null or nothing when it
 * doesn't. Options are read once, at construction.
 */
namespace ValraVan.Ambient.Qdrant;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Ambient.DataSource;
using ValraVan.Storage.Abstractions;

public class QdrantSemanticBackend : ISemanticStorageBackend
{
    private readonly IVectorStore _vectorStore;
    private readonly QdrantSemanticOptions _options;
    private readonly ILogger<QdrantSemanticBackend> _logger;

    public QdrantSemanticBackend(
        IVectorStore vectorStore,
        IOptions<QdrantSemanticOptions> options,
        ILogger<QdrantSemanticBackend> logger)
    {
        _vectorStore = vectorStore ?? throw new ArgumentNullException(nameof(vectorStore));
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// The capability flags tell callers this backend offers no transactions, event sourcing or
    /// outbox.
    /// </summary>
    public string BackendId => "qdrant";

    public bool SupportsTransactions => false;

    public bool SupportsEventSourcing => false;

    public bool SupportsOutbox => false;

    public async Task<bool> IsHealthyAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Listing collections serves as a connectivity probe; any exception yields false
            // instead of propagating.
            await _vectorStore.ListCollectionsAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Qdrant health check failed");
            return false;
        }
    }

    public async Task UpsertVectorAsync(
        string collectionName,
        string id,
        float[] vector,
        Dictionary<string, object>? metadata = null,
        CancellationToken cancellationToken = default)
    {
        // A null or empty name maps to DefaultCollection, so with default options "" becomes
        // "entities".
        var collection = GetCollectionName(collectionName);

        if (_options.AutoCreateCollections)
        {
            // The first vector written to a missing collection fixes its size: a 768-float vector
            // creates a 768-dimension collection.
            await EnsureCollectionExistsAsync(collection, vector.Length, cancellationToken).ConfigureAwait(false);
        }

        var record = new VectorRecord
        {
            Id = id,
            Vector = vector,
            Metadata = metadata ?? new Dictionary<string, object>()
        };

        await _vectorStore.UpsertAsync(collection, record, cancellationToken).ConfigureAwait(false);

        _logger.LogDebug("Upserted vector: {Collection}/{Id}, Dimension={Dimension}",
            collection, id, vector.Length);
    }

    public async Task<IEnumerable<VectorSearchResult>> SearchVectorsAsync(
        string collectionName,
        float[] queryVector,
        int limit = 10,
        Dictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default)
    {
        var collection = GetCollectionName(collectionName);

        // A missing collection gives an empty result instead of a store error, at the cost of one
        // extra round trip per search.
        if (!await _vectorStore.CollectionExistsAsync(collection, cancellationToken).ConfigureAwait(false))
        {
            _logger.LogDebug("Collection {Collection} does not exist, returning empty results", collection);
            return Enumerable.Empty<VectorSearchResult>();
        }

        var results = await _vectorStore.SearchAsync(
            collection,
            queryVector,
            limit > 0 ? limit : _options.DefaultLimit,
            _options.ScoreThreshold,
            filter,
            cancellationToken).ConfigureAwait(false);

        var vectorResults = results.Select(r => new VectorSearchResult(
            r.Id,
            (float)r.Score,
            r.Metadata as Dictionary<string, object>
        )).ToList();

        _logger.LogDebug("Vector search: {Collection}, Limit={Limit}, Results={Count}",
            collection, limit, vectorResults.Count);

        return vectorResults;
    }

    public async Task DeleteVectorAsync(
        string collectionName,
        string id,
        CancellationToken cancellationToken = default)
    {
        var collection = GetCollectionName(collectionName);

        // Deleting from a missing collection is a no-op, so repeated or early deletes don't fail.
        if (!await _vectorStore.CollectionExistsAsync(collection, cancellationToken).ConfigureAwait(false))
        {
            _logger.LogDebug("Collection {Collection} does not exist, nothing to delete", collection);
            return;
        }

        await _vectorStore.DeleteAsync(collection, id, cancellationToken).ConfigureAwait(false);
        _logger.LogDebug("Deleted vector: {Collection}/{Id}", collection, id);
    }

    public async Task UpsertBatchAsync(
        string collectionName,
        IEnumerable<(string id, float[] vector, Dictionary<string, object>? metadata)> records,
        CancellationToken cancellationToken = default)
    {
        var collection = GetCollectionName(collectionName);

        // Materializing once lets the records be counted, sampled and projected without
        // enumerating the caller's sequence again.
        var recordList = records.ToList();
        // An empty batch returns before any collection is created or any store call is made.
        if (recordList.Count == 0) return;

        if (_options.AutoCreateCollections)
        {
            // The first record's vector length sizes a newly created collection.
            var sampleVector = recordList[0].vector;
            await EnsureCollectionExistsAsync(collection, sampleVector.Length, cancellationToken).ConfigureAwait(false);
        }

        // This Select is lazy; the projection runs when the store enumerates it.
        var vectorRecords = recordList.Select(r => new VectorRecord
        {
            Id = r.id,
            Vector = r.vector,
            Metadata = r.metadata ?? new Dictionary<string, object>()
        });

        await _vectorStore.UpsertBatchAsync(collection, vectorRecords, cancellationToken).ConfigureAwait(false);
        _logger.LogDebug("Batch upserted {Count} vectors to {Collection}", recordList.Count, collection);
    }

    public async Task DeleteBatchAsync(
        string collectionName,
        IEnumerable<string> ids,
        CancellationToken cancellationToken = default)
    {
        var collection = GetCollectionName(collectionName);

        // Unlike the single delete, a missing collection here returns without a log entry.
        if (!await _vectorStore.CollectionExistsAsync(collection, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        await _vectorStore.DeleteBatchAsync(collection, ids, cancellationToken).ConfigureAwait(false);
        _logger.LogDebug("Batch deleted vectors from {Collection}", collection);
    }

    public async Task<(float[] vector, Dictionary<string, object> metadata)?> GetVectorAsync(
        string collectionName,
        string id,
        CancellationToken cancellationToken = default)
    {
        var collection = GetCollectionName(collectionName);

        if (!await _vectorStore.CollectionExistsAsync(collection, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        var record = await _vectorStore.GetAsync(collection, id, cancellationToken).ConfigureAwait(false);
        if (record == null)
        {
            return null;
        }

        // Metadata that is null or not a Dictionary<string, object> becomes an empty dictionary,
        // so a found record never has null metadata.
        return (record.Vector, record.Metadata as Dictionary<string, object> ?? new Dictionary<string, object>());
    }

    public async Task<(long vectorCount, int dimension)?> GetCollectionStatsAsync(
        string collectionName,
        CancellationToken cancellationToken = default)
    {
        var collection = GetCollectionName(collectionName);

        if (!await _vectorStore.CollectionExistsAsync(collection, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // The store's collection info is reduced to the vector count and dimension.
        var info = await _vectorStore.GetCollectionInfoAsync(collection, cancellationToken).ConfigureAwait(false);
        return (info.VectorCount, info.Dimension);
    }

    /// <summary>Nothing to release: the vector store comes from the container and stays owned by it.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private string GetCollectionName(string baseName)
    {
        // Only null or "" fall back to the default; a whitespace name such as " " is passed
        // through unchanged.
        if (string.IsNullOrEmpty(baseName))
        {
            return _options.DefaultCollection;
        }

        return baseName;
    }

    private async Task EnsureCollectionExistsAsync(string collectionName, int dimension, CancellationToken cancellationToken)
    {
        // The existence check comes first, so an existing collection needs no create call.
        if (await _vectorStore.CollectionExistsAsync(collectionName, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        try
        {
            await _vectorStore.CreateCollectionAsync(
                collectionName,
                dimension > 0 ? dimension : _options.VectorDimension,
                SimilarityMetric.Cosine,
                cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Created collection {Collection} with dimension {Dimension}",
                collectionName, dimension);
        }
        catch (Exception ex)
        {
            // An exception whose message contains "already exists", in any letter case, counts as
            // success, covering a collection created by another caller between the check and the
            // create; any other error is logged and rethrown to the upsert.
            if (!ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError(ex, "Failed to create collection {Collection}", collectionName);
                throw;
            }
        }
    }
}
