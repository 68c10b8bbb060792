using System.Globalization;
using System.Runtime.CompilerServices;
using ValraVan.Storage.Abstractions;
using Qdrant.Client.Grpc;

namespace ValraVan.Storage.Qdrant;

/// <summary>
/// Point read/write calls for the Qdrant store. Ids are sent as Uuid point ids, as in
/// <see cref="QdrantSearchOperations.RecommendAsync"/>; metadata travels as the point payload.
/// </summary>
internal sealed class QdrantPointOperations : QdrantOperationsBase
{
    public QdrantPointOperations(global::Qdrant.Client.QdrantClient client, IResiliencePolicy resiliencePolicy)
        : base(client, resiliencePolicy)
    {
    }

    public Task UpsertAsync(string collectionName, VectorRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);
        return UpsertBatchAsync(collectionName, new[] { record }, cancellationToken);
    }

    public async Task UpsertBatchAsync(
        string collectionName,
        IEnumerable<VectorRecord> records,
        CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);
        ArgumentNullException.ThrowIfNull(records);

        var points = records.Select(ToPoint).ToList();
        if (points.Count == 0)
        {
            return;
        }

        await ExecuteWithResilienceAsync(
            async ct => await Client.UpsertAsync(collectionName, points, wait: true, cancellationToken: ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>The record with its vector and payload, or null when no point has the id.</summary>
    public async Task<VectorRecord?> GetAsync(string collectionName, string id, CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);

        var points = await ExecuteWithResilienceAsync(
            async ct => await Client.RetrieveAsync(
                collectionName, ToPointId(id), withPayload: true, withVectors: true, cancellationToken: ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        return points.Count == 0 ? null : ToRecord(points[0]);
    }

    public async Task DeleteAsync(string collectionName, string id, CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);

        await ExecuteWithResilienceAsync(
            async ct => await Client.DeleteAsync(collectionName, ToPointId(id), wait: true, cancellationToken: ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteBatchAsync(string collectionName, IEnumerable<string> ids, CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);
        ArgumentNullException.ThrowIfNull(ids);

        var pointIds = ids.Select(ToPointId).ToList();
        if (pointIds.Count == 0)
        {
            return;
        }

        await ExecuteWithResilienceAsync(
            async ct => await Client.DeleteAsync(collectionName, pointIds, wait: true, cancellationToken: ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Pages through the matching points, <paramref name="batchSize"/> per call.</summary>
    public async IAsyncEnumerable<VectorRecord> ScrollAsync(
        string collectionName,
        int batchSize = 100,
        IDictionary<string, object>? filter = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);
        QdrantFilterBuilder.ValidateFilter(filter);

        var qdrantFilter = filter != null ? QdrantFilterBuilder.BuildFilter(filter) : null;
        PointId? offset = null;

        do
        {
            var page = await ExecuteWithResilienceAsync(
                async ct => await Client.ScrollAsync(
                    collectionName,
                    qdrantFilter,
                    (uint)batchSize,
                    offset,
                    payloadSelector: true,
                    vectorsSelector: true,
                    cancellationToken: ct).ConfigureAwait(false),
                cancellationToken).ConfigureAwait(false);

            foreach (var point in page.Result)
            {
                yield return ToRecord(point);
            }

            offset = page.NextPageOffset;
        }
        while (offset != null);
    }

    public async Task<long> CountAsync(
        string collectionName,
        IDictionary<string, object>? filter = null,
        CancellationToken cancellationToken = default)
    {
        QdrantFilterBuilder.ValidateCollectionName(collectionName);
        QdrantFilterBuilder.ValidateFilter(filter);

        var qdrantFilter = filter != null ? QdrantFilterBuilder.BuildFilter(filter) : null;

        var count = await ExecuteWithResilienceAsync(
            async ct => await Client.CountAsync(collectionName, qdrantFilter, exact: true, cancellationToken: ct).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        return (long)count;
    }

    internal static PointId ToPointId(string id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        return new PointId { Uuid = id };
    }

    internal static string FromPointId(PointId id) =>
        id.PointIdOptionsCase == PointId.PointIdOptionsOneofCase.Num
            ? id.Num.ToString(CultureInfo.InvariantCulture)
            : id.Uuid;

    internal static PointStruct ToPoint(VectorRecord record)
    {
        var point = new PointStruct { Id = ToPointId(record.Id), Vectors = record.Vector };
        foreach (var (key, value) in record.Metadata)
        {
            point.Payload[key] = QdrantPayloadMapper.ConvertToValue(value);
        }

        return point;
    }

    internal static VectorRecord ToRecord(RetrievedPoint point)
    {
        // Older servers send the vector in the Data field instead of Dense.
        var output = point.Vectors?.Vector;
#pragma warning disable CS0612
        var vector = output is null
            ? Array.Empty<float>()
            : output.Dense is { } dense ? dense.Data.ToArray() : output.Data.ToArray();
#pragma warning restore CS0612

        return new VectorRecord
        {
            Id = FromPointId(point.Id),
            Vector = vector,
            Metadata = point.Payload.ToDictionary(kvp => kvp.Key, kvp => QdrantPayloadMapper.ConvertFromValue(kvp.Value)!)
        };
    }
}
