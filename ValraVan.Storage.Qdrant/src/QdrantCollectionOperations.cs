/*
 * Manages the lifecycle of Qdrant vector collections: creating, deleting, checking, listing and
 * describing them. Every method that takes a collection name validates it through
 * QdrantFilterBuilder first, so a bad name throws ArgumentException before any network call. The
 * client call then runs inside the inherited resilience wrapper, so the policy governs only the
 * remote call and not the validation. Creation reads storage and HNSW index settings from the
 * shared QdrantOptions. The info query converts the server reply into the storage abstraction's
 * CollectionInfo.
 */
using ValraVan.Storage.Abstractions;
using Qdrant.Client.Grpc;
using CollectionInfo = ValraVan.Storage.Abstractions.CollectionInfo;

namespace ValraVan.Storage.Qdrant;

internal sealed class QdrantCollectionOperations : QdrantOperationsBase
{
    /// <summary>
    /// Held by reference and read on each create, so later changes to the same options object
    /// affect collections created afterwards.
    /// </summary>
    private readonly QdrantOptions _options;

    public QdrantCollectionOperations(
        global::Qdrant.Client.QdrantClient client,
        QdrantOptions options,
        IResiliencePolicy resiliencePolicy)
        : base(client, resiliencePolicy)
    {
        _options = options;
    }

    public async Task CreateCollectionAsync(
        string collectionName,
        int vectorDimension,
        SimilarityMetric metric = SimilarityMetric.Cosine,
        CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);

        // Mapped outside the wrapped lambda, so it runs once even if the policy repeats the call.
        // An unrecognised metric maps to cosine.
        var distance = QdrantPayloadMapper.MapMetricToDistance(metric);

        await ExecuteWithResilienceAsync(
            async ct =>
            {
                // Creates a collection with one shard, one replica and a write consistency factor
                // of one, with payloads kept off disk. Vector on-disk storage and the HNSW
                // parameters come from _options. vectorDimension is cast to ulong with no range
                // check in this method.
                await Client.CreateCollectionAsync(
                    collectionName: collectionName,
                    vectorsConfig: new VectorParams
                    {
                        Size = (ulong)vectorDimension,
                        Distance = distance,
                        OnDisk = _options.UseOnDiskStorage,
                        HnswConfig = new HnswConfigDiff
                        {
                            M = _options.HnswM,
                            EfConstruct = _options.HnswEfConstruct,
                            FullScanThreshold = _options.HnswFullScanThreshold
                        }
                    },
                    replicationFactor: 1,
                    writeConsistencyFactor: 1,
                    shardNumber: 1,
                    onDiskPayload: false,
                    cancellationToken: ct).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteCollectionAsync(
        string collectionName,
        CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);

        await ExecuteWithResilienceAsync(
            async ct =>
            {
                await Client.DeleteCollectionAsync(collectionName, cancellationToken: ct)
                    .ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<bool> CollectionExistsAsync(
        string collectionName,
        CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);

        return await ExecuteWithResilienceAsync(
            async ct =>
            {
                return await Client.CollectionExistsAsync(collectionName, ct).ConfigureAwait(false);
            },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes no name, so there is nothing to validate. The client's list of names is returned as
    /// is.
    /// </summary>
    public async Task<IEnumerable<string>> ListCollectionsAsync(CancellationToken cancellationToken = default)
    {
        return await ExecuteWithResilienceAsync(
            async ct =>
            {
                var collections = await Client.ListCollectionsAsync(ct).ConfigureAwait(false);
                return collections;
            },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task<CollectionInfo> GetCollectionInfoAsync(
        string collectionName,
        CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);

        var info = await ExecuteWithResilienceAsync(
            async ct =>
            {
                var collectionInfo = await Client.GetCollectionInfoAsync(collectionName, ct)
                    .ConfigureAwait(false);
                return collectionInfo;
            },
            cancellationToken).ConfigureAwait(false);

        // Missing config parts do not throw. If VectorsConfig carries no single Params entry,
        // Dimension falls back to 0 and Metric to cosine. PointsCount is converted from ulong to
        // long.
        return new CollectionInfo
        {
            Name = collectionName,
            Dimension = (int)(info.Config?.Params?.VectorsConfig?.Params?.Size ?? 0),
            VectorCount = (long)info.PointsCount,
            Metric = QdrantPayloadMapper.MapDistanceToMetric(
                info.Config?.Params?.VectorsConfig?.Params?.Distance ?? Distance.Cosine)
        };
    }
}
