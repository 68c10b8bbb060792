/*
 * Declares a vector database contract. Collections are created with a fixed vector dimension and a
 * similarity metric that defaults to Cosine. Records are upserted, fetched and deleted singly or
 * in batches. Queries come in several forms, and most share a limit of 10 by default and an
 * optional dictionary filter.
 */
namespace ValraVan.Storage.Abstractions;

public interface IVectorStore
{
    Task CreateCollectionAsync(string collectionName, int vectorDimension, SimilarityMetric metric = SimilarityMetric.Cosine, CancellationToken cancellationToken = default);
    Task DeleteCollectionAsync(string collectionName, CancellationToken cancellationToken = default);
    Task<bool> CollectionExistsAsync(string collectionName, CancellationToken cancellationToken = default);
    Task<IEnumerable<string>> ListCollectionsAsync(CancellationToken cancellationToken = default);
    Task<CollectionInfo> GetCollectionInfoAsync(string collectionName, CancellationToken cancellationToken = default);

    Task UpsertAsync(string collectionName, VectorRecord record, CancellationToken cancellationToken = default);
    Task UpsertBatchAsync(string collectionName, IEnumerable<VectorRecord> records, CancellationToken cancellationToken = default);
    Task<VectorRecord?> GetAsync(string collectionName, string id, CancellationToken cancellationToken = default);
    Task DeleteAsync(string collectionName, string id, CancellationToken cancellationToken = default);
    Task DeleteBatchAsync(string collectionName, IEnumerable<string> ids, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a raw query vector and returns SearchResult values. limit caps how many are returned,
    /// scoreThreshold defaults to 0.0, and filter is an optional key-value map.
    /// </summary>
    Task<IEnumerable<SearchResult>> SearchAsync(
        string collectionName,
        float[] queryVector,
        int limit = 10,
        double scoreThreshold = 0.0,
        IDictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the same parameters as SearchAsync but returns plain id strings instead of
    /// SearchResult values.
    /// </summary>
    Task<IEnumerable<string>> SearchIdsAsync(
        string collectionName,
        float[] queryVector,
        int limit = 10,
        double scoreThreshold = 0.0,
        IDictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Accepts many query vectors in one call and returns a nested sequence of SearchResult
    /// sequences. The limit, threshold and filter apply to every query vector.
    /// </summary>
    Task<IEnumerable<IEnumerable<SearchResult>>> SearchBatchAsync(
        string collectionName,
        IEnumerable<float[]> queryVectors,
        int limit = 10,
        double scoreThreshold = 0.0,
        IDictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Queries by existing record ids instead of a raw vector. positiveIds is required, negativeIds
    /// may be null, and unlike the searches there is no scoreThreshold.
    /// </summary>
    Task<IEnumerable<SearchResult>> RecommendAsync(
        string collectionName,
        IEnumerable<string> positiveIds,
        IEnumerable<string>? negativeIds = null,
        int limit = 10,
        IDictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Streams records through IAsyncEnumerable, with batchSize defaulting to 100 and an optional
    /// filter.
    /// </summary>
    IAsyncEnumerable<VectorRecord> ScrollAsync(
        string collectionName,
        int batchSize = 100,
        IDictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns a long count, which can be narrowed by the same dictionary filter form that the
    /// searches take.
    /// </summary>
    Task<long> CountAsync(string collectionName, IDictionary<string, object>? filter = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// Distance functions a collection can be created with. Cosine is the default in
/// CreateCollectionAsync.
/// </summary>
public enum SimilarityMetric
{
    Cosine,
    Euclidean,
    DotProduct,
    Manhattan
}
