/*
 * Runs similarity searches and recommendations against a Qdrant collection and turns the scored
 * points that come back into SearchResult objects. Each path validates the collection name and
 * filter, converts the dictionary filter to a Qdrant filter, and makes one client call wrapped by
 * the inherited resilience helper. Point ids and payloads are then mapped the same way on every
 * path. SearchIdsAsync and SearchBatchAsync reuse SearchAsync rather than calling the client
 * themselves. The batch path also takes slots from one static semaphore, which caps how many of
 * its searches are in flight.
 */
using System.Globalization;
using ValraVan.Storage.Abstractions;
using Qdrant.Client.Grpc;

namespace ValraVan.Storage.Qdrant;

/// <summary>
/// Search and recommendation operations for Qdrant vector store.
/// </summary>
internal sealed class QdrantSearchOperations : QdrantOperationsBase
{
    /// <summary>
    /// Static semaphore that limits concurrent Task.WhenAll operations.
    /// This prevents resource exhaustion when processing large batches.
    /// </summary>
    private static readonly SemaphoreSlim s_batchSemaphore = new(MaxBatchConcurrency, MaxBatchConcurrency);

    /// <summary>
    /// Because the semaphore is static, at most 16 batch searches run at once across all instances
    /// in the process. Plain SearchAsync calls do not take a slot.
    /// </summary>
    private const int MaxBatchConcurrency = 16;

    /// <summary>
    /// Initializes a new instance of the <see cref="QdrantSearchOperations"/> class.
    /// </summary>
    /// <param name="client">The Qdrant client.</param>
    /// <param name="resiliencePolicy">The resilience policy for operations.</param>
    public QdrantSearchOperations(global::Qdrant.Client.QdrantClient client, IResiliencePolicy resiliencePolicy)
        : base(client, resiliencePolicy)
    {
    }

    /// <summary>
    /// Performs a vector similarity search.
    /// </summary>
    public async Task<IEnumerable<SearchResult>> SearchAsync(
        string collectionName,
        float[] queryVector,
        int limit = 10,
        double scoreThreshold = 0.0,
        IDictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any filter conversion or network call, so an invalid name or
        // filter throws without contacting Qdrant.
        QdrantFilterBuilder.ValidateCollectionName(collectionName);
        QdrantFilterBuilder.ValidateFilter(filter);

        // A null filter becomes a null Qdrant filter, which leaves the search unfiltered.
        var qdrantFilter = filter != null ? QdrantFilterBuilder.BuildFilter(filter) : null;

        // The default scoreThreshold of 0.0 means no threshold and is left out. The
        // whole call, not each item, is wrapped by the resilience policy.
        var results = await ExecuteWithResilienceAsync(
            async (ct) => await Client.SearchAsync(
                collectionName: collectionName,
                vector: queryVector,
                filter: qdrantFilter,
                searchParams: null,
                limit: (ulong)limit,
                offset: 0,
                payloadSelector: null,
                vectorsSelector: null,
                scoreThreshold: scoreThreshold == 0.0 ? null : (float?)scoreThreshold,
                vectorName: null,
                readConsistency: null,
                shardKeySelector: null,
                timeout: null,
                cancellationToken: ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        // A Qdrant point id holds either UUID text or a number. When Uuid is empty, the number is
        // formatted with the invariant culture, so Num 42 becomes "42". The projection is
        // deferred, so payload conversion runs each time the result is enumerated.
        return results.Select(r => new SearchResult
        {
            Id = string.IsNullOrEmpty(r.Id.Uuid) ? r.Id.Num.ToString(CultureInfo.InvariantCulture) : r.Id.Uuid,
            Score = r.Score,
            Metadata = r.Payload.ToDictionary(kvp => kvp.Key, kvp => QdrantPayloadMapper.ConvertFromValue(kvp.Value))
        });
    }

    /// <summary>
    /// Searches for similar vectors by ID.
    /// </summary>
    public async Task<IEnumerable<string>> SearchIdsAsync(
        string collectionName,
        float[] queryVector,
        int limit = 10,
        double scoreThreshold = 0.0,
        IDictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default)
    {
        // Delegating keeps validation, threshold handling and id mapping identical to SearchAsync.
        var results = await SearchAsync(
            collectionName,
            queryVector,
            limit,
            scoreThreshold,
            filter,
            cancellationToken).ConfigureAwait(false);

        // Only the id strings are kept, in the order Qdrant returned the hits.
        return results.Select(r => r.Id);
    }

    /// <summary>
    /// Performs multiple searches in batch.
    /// Uses a static SemaphoreSlim to limit concurrent operations and prevent resource exhaustion.
    /// </summary>
    public async Task<IEnumerable<IEnumerable<SearchResult>>> SearchBatchAsync(
        string collectionName,
        IEnumerable<float[]> queryVectors,
        int limit = 10,
        double scoreThreshold = 0.0,
        IDictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default)
    {
        // This check runs once up front, so bad input fails before any semaphore slot is taken.
        // SearchAsync repeats it for each vector.
        QdrantFilterBuilder.ValidateCollectionName(collectionName);
        QdrantFilterBuilder.ValidateFilter(filter);

        // An input that is not already a list is copied once, so the source is enumerated only
        // once. The Select is lazy, and no search starts until ToArray runs below.
        var tasks = (queryVectors as IList<float[]> ?? queryVectors.ToList()).Select(async vector =>
        {
            // The wait sits outside the try. If cancellation ends the wait, no Release is issued
            // for a slot that was never acquired.
            await s_batchSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await SearchAsync(
                    collectionName,
                    vector,
                    limit,
                    scoreThreshold,
                    filter,
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Releasing in finally means a failed or cancelled search still frees its slot for
                // the vectors still waiting.
                s_batchSemaphore.Release();
            }
        });

        // WhenAll keeps input order, so result i belongs to query vector i. An empty input yields
        // an empty array. If any search fails, the await rethrows a failure and no results are
        // returned.
        return await Task.WhenAll(tasks.ToArray()).ConfigureAwait(false);
    }

    /// <summary>
    /// Performs a vector recommendation search.
    /// </summary>
    public async Task<IEnumerable<SearchResult>> RecommendAsync(
        string collectionName,
        IEnumerable<string> positiveIds,
        IEnumerable<string>? negativeIds = null,
        int limit = 10,
        IDictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);
        QdrantFilterBuilder.ValidateFilter(filter);

        // Every id is wrapped as Uuid text, and no numeric PointId is built here.
        var positive = positiveIds.Select(id => new PointId { Uuid = id }).ToList();
        // A null negativeIds means no negative examples and gives an empty list.
        var negative = (negativeIds?.Select(id => new PointId { Uuid = id })
            ?? Enumerable.Empty<PointId>()).ToList();

        var qdrantFilter = filter != null ? QdrantFilterBuilder.BuildFilter(filter) : null;

        // Unlike SearchAsync, no score threshold is sent, and offset 0 starts from the top hit.
        var results = await ExecuteWithResilienceAsync(
            async (ct) => await Client.RecommendAsync(
                collectionName: collectionName,
                positive: positive,
                negative: negative,
                filter: qdrantFilter,
                scoreThreshold: null,
                searchParams: null,
                limit: (ulong)limit,
                payloadSelector: null,
                vectorsSelector: null,
                offset: 0,
                lookupFrom: null,
                readConsistency: null,
                shardKeySelector: null,
                timeout: null,
                cancellationToken: ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        // This uses the same id and payload mapping as SearchAsync, so recommendation hits and
        // search hits look alike to callers.
        return results.Select(r => new SearchResult
        {
            Id = string.IsNullOrEmpty(r.Id.Uuid) ? r.Id.Num.ToString(CultureInfo.InvariantCulture) : r.Id.Uuid,
            Score = r.Score,
            Metadata = r.Payload.ToDictionary(kvp => kvp.Key, kvp => QdrantPayloadMapper.ConvertFromValue(kvp.Value))
        });
    }
}
