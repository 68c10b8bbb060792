/*
 * Implements IVectorStore as a thin front that forwards each call, with arguments unchanged, to
 * one of three operation objects. One object manages collections, one reads and writes points, and
 * one runs search and recommendation. All three are built in the constructor around the same
 * QdrantClient and the same optional resilience policy, and the class keeps no other state. The
 * forwarding members return the inner Task directly instead of awaiting it. Results, exceptions
 * and cancellation therefore reach the caller exactly as the operation objects produce them.
 */
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Options;
using Qdrant.Client;

namespace ValraVan.Storage.Qdrant;

/// <summary>
/// Qdrant implementation of IVectorStore.
/// Delegates to specialized services for collection, point, and search operations.
/// </summary>
public class QdrantVectorStore : IVectorStore
{
    /// <summary>
    /// Serves create, delete, exists, list and info calls for collections. It is the only one of
    /// the three that is given the options.
    /// </summary>
    private readonly QdrantCollectionOperations _collections;
    /// <summary>
    /// Serves upsert, get, delete, scroll and count calls on points.
    /// </summary>
    private readonly QdrantPointOperations _points;
    /// <summary>
    /// Serves vector search, id-only search, batched search and recommendation.
    /// </summary>
    private readonly QdrantSearchOperations _search;

    /// <summary>
    /// Initializes a new instance of the <see cref="QdrantVectorStore"/> class.
    /// </summary>
    /// <param name="client">The Qdrant client.</param>
    /// <param name="options">The Qdrant options.</param>
    /// <param name="resiliencePolicy">The resilience policy for operations.</param>
    public QdrantVectorStore(
        QdrantClient client,
        IOptions<QdrantOptions> options,
        IResiliencePolicy? resiliencePolicy = null)
    {
        // options.Value is read here once, and only the collection operations receive it.
        _collections = new QdrantCollectionOperations(client, options.Value, resiliencePolicy);
        // The resiliencePolicy is passed through as given, possibly null, to each operation
        // object. The store itself does not substitute a default.
        _points = new QdrantPointOperations(client, resiliencePolicy);
        // The search operations get the same client instance as the other two, so the store opens
        // no connection of its own.
        _search = new QdrantSearchOperations(client, resiliencePolicy);
    }

    /// <inheritdoc />
    public Task CreateCollectionAsync(string collectionName, int vectorDimension, SimilarityMetric metric = SimilarityMetric.Cosine, CancellationToken cancellationToken = default)
        => _collections.CreateCollectionAsync(collectionName, vectorDimension, metric, cancellationToken);

    /// <inheritdoc />
    public Task DeleteCollectionAsync(string collectionName, CancellationToken cancellationToken = default)
        => _collections.DeleteCollectionAsync(collectionName, cancellationToken);

    /// <inheritdoc />
    public Task<bool> CollectionExistsAsync(string collectionName, CancellationToken cancellationToken = default)
        => _collections.CollectionExistsAsync(collectionName, cancellationToken);

    /// <inheritdoc />
    public Task<IEnumerable<string>> ListCollectionsAsync(CancellationToken cancellationToken = default)
        => _collections.ListCollectionsAsync(cancellationToken);

    /// <inheritdoc />
    public Task<CollectionInfo> GetCollectionInfoAsync(string collectionName, CancellationToken cancellationToken = default)
        => _collections.GetCollectionInfoAsync(collectionName, cancellationToken);

    /// <inheritdoc />
    public Task UpsertAsync(string collectionName, VectorRecord record, CancellationToken cancellationToken = default)
        => _points.UpsertAsync(collectionName, record, cancellationToken);

    /// <inheritdoc />
    public Task UpsertBatchAsync(string collectionName, IEnumerable<VectorRecord> records, CancellationToken cancellationToken = default)
        => _points.UpsertBatchAsync(collectionName, records, cancellationToken);

    /// <inheritdoc />
    public Task<VectorRecord?> GetAsync(string collectionName, string id, CancellationToken cancellationToken = default)
        => _points.GetAsync(collectionName, id, cancellationToken);

    /// <inheritdoc />
    public Task DeleteAsync(string collectionName, string id, CancellationToken cancellationToken = default)
        => _points.DeleteAsync(collectionName, id, cancellationToken);

    /// <inheritdoc />
    public Task DeleteBatchAsync(string collectionName, IEnumerable<string> ids, CancellationToken cancellationToken = default)
        => _points.DeleteBatchAsync(collectionName, ids, cancellationToken);

    /// <inheritdoc />
    public IAsyncEnumerable<VectorRecord> ScrollAsync(string collectionName, int batchSize = 100, IDictionary<string, object>? filter = null, CancellationToken cancellationToken = default)
        => _points.ScrollAsync(collectionName, batchSize, filter, cancellationToken);

    /// <inheritdoc />
    public Task<long> CountAsync(string collectionName, IDictionary<string, object>? filter = null, CancellationToken cancellationToken = default)
        => _points.CountAsync(collectionName, filter, cancellationToken);

    /// <inheritdoc />
    public Task<IEnumerable<SearchResult>> SearchAsync(string collectionName, float[] queryVector, int limit = 10, double scoreThreshold = 0.0, IDictionary<string, object>? filter = null, CancellationToken cancellationToken = default)
        => _search.SearchAsync(collectionName, queryVector, limit, scoreThreshold, filter, cancellationToken);

    /// <inheritdoc />
    public Task<IEnumerable<string>> SearchIdsAsync(string collectionName, float[] queryVector, int limit = 10, double scoreThreshold = 0.0, IDictionary<string, object>? filter = null, CancellationToken cancellationToken = default)
        => _search.SearchIdsAsync(collectionName, queryVector, limit, scoreThreshold, filter, cancellationToken);

    /// <inheritdoc />
    public Task<IEnumerable<IEnumerable<SearchResult>>> SearchBatchAsync(string collectionName, IEnumerable<float[]> queryVectors, int limit = 10, double scoreThreshold = 0.0, IDictionary<string, object>? filter = null, CancellationToken cancellationToken = default)
        => _search.SearchBatchAsync(collectionName, queryVectors, limit, scoreThreshold, filter, cancellationToken);

    /// <inheritdoc />
    public Task<IEnumerable<SearchResult>> RecommendAsync(string collectionName, IEnumerable<string> positiveIds, IEnumerable<string>? negativeIds = null, int limit = 10, IDictionary<string, object>? filter = null, CancellationToken cancellationToken = default)
        => _search.RecommendAsync(collectionName, positiveIds, negativeIds, limit, filter, cancellationToken);
}
