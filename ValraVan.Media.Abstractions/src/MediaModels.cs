/*
 * Declares a message-only exception and a media store contract. Every store operation takes a
 * tenant ID and a cancellation token. Ingestion takes a stream, a source reference or a staging
 * object name, and ingest methods return a MediaAssetRef.
 */
namespace ValraVan.Media.Abstractions;

public sealed class MediaFetchException : Exception
{
    public MediaFetchException(string message) : base(message) { }
}

public interface IMediaAssetStore
{
    /// <summary>
    /// The size is passed separately from the stream, so the caller supplies it rather than the
    /// store reading the stream's length.
    /// </summary>
    Task<MediaAssetRef> IngestAsync(Stream data, long size, string contentType, string sourceRef, string tenantId, CancellationToken ct);
    Task<MediaAssetRef> IngestFromRefAsync(string sourceUrlOrPath, string tenantId, CancellationToken ct);

    Task<MediaUploadTicket> IssueUploadTicketAsync(string contentType, string tenantId, CancellationToken ct);
    Task<MediaAssetRef> IngestStagedAsync(string stagingObjectName, string tenantId, CancellationToken ct);

    Task<string> GetUrlAsync(Guid assetId, string tenantId, CancellationToken ct);
    Task<MediaAsset> GetAsync(Guid assetId, string tenantId, CancellationToken ct);

    Task SetAltTextAsync(Guid assetId, string altText, string tenantId, CancellationToken ct);
    Task RequeueAltTextAsync(Guid assetId, string tenantId, CancellationToken ct);
}
