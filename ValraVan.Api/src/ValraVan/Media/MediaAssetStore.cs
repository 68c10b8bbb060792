/*
 * Stores media per tenant: the bytes go to the blob store under tenant and SHA-256, and a
 * media_asset row records type, size, source and alt-text state. Every ingest path ends in
 * IngestAsync, which buffers, hashes and deduplicates before it writes: a stream, an http(s) URL
 * or local file, or an object a client uploaded to a presigned staging URL. Reads and updates look
 * a row up by id and tenant together, so an id from another tenant acts as unknown. Staging needs
 * two calls in order: IssueUploadTicketAsync, then IngestStagedAsync with the returned object
 * name.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using ValraVan.Media.Abstractions;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Media.Infrastructure.Postgres;

/// <summary>
/// <see cref="IMediaAssetStore"/> over the blob store (bucket <c>media</c>) and the media table:
/// content is addressed by its SHA-256, so ingesting the same bytes twice for a tenant yields the
/// same asset. Images start with alt text pending for <see cref="MediaAltTextEnricher"/>.
/// </summary>
public sealed class MediaAssetStore(
    IDbContextFactory<MediaDbContext> db, IBlobStore blobs, IHttpClientFactory http, ILogger<MediaAssetStore> logger) : IMediaAssetStore
{
    /// <summary>
    /// Public so MediaAltTextEnricher reads images from the same bucket.
    /// </summary>
    public const string Bucket = "media";
    /// <summary>
    /// 100 MiB, i.e. 104,857,600 bytes.
    /// </summary>
    private const long MaxBytes = 100L * 1024 * 1024;
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public async Task<MediaAssetRef> IngestAsync(Stream data, long size, string contentType, string sourceRef, string tenantId, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(data);
        using var buffer = new MemoryStream();
        await data.CopyToAsync(buffer, ct).ConfigureAwait(false);
        // The limit is checked once the whole stream has been copied into memory, so a 150 MiB
        // stream is read in full and then refused with MediaFetchException.
        if (buffer.Length > MaxBytes) throw new MediaFetchException($"Media larger than {MaxBytes} bytes is refused.");
        var bytes = buffer.ToArray();
        // 32 hash bytes as lowercase hex give 64 characters, the column's maximum length.
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));

        await using var context = await db.CreateDbContextAsync(ct).ConfigureAwait(false);
        var existing = await context.Assets.AsNoTracking()
            .FirstOrDefaultAsync(a => a.TenantId == tenantId && a.ContentHash == hash, ct).ConfigureAwait(false);
        // Same tenant and same bytes return the stored asset; the new content type and source
        // reference are not applied to it.
        if (existing is not null) return new MediaAssetRef(existing.Id, existing.ContentHash);

        await EnsureBucketAsync(ct).ConfigureAwait(false);
        // Keyed by tenant and hash, so two tenants ingesting the same file get separate objects
        // and rows.
        var objectName = $"{tenantId}/{hash}";
        using (var upload = new MemoryStream(bytes, writable: false))
            await blobs.PutObjectAsync(Bucket, objectName, upload, bytes.Length, contentType, cancellationToken: ct).ConfigureAwait(false);

        var now = DateTime.UtcNow;
        // Only image types, matched on the image/ prefix in any case, start Pending and enter the
        // alt-text sweep; the rest are NotApplicable.
        var row = new MediaAssetRow
        {
            Id = Guid.NewGuid(),
            TenantId = tenantId,
            ContentHash = hash,
            ContentType = contentType,
            ByteSize = bytes.Length,
            ObjectName = objectName,
            SourceRef = sourceRef,
            AltTextStatus = contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                ? MediaAltTextStatus.Pending
                : MediaAltTextStatus.NotApplicable,
            CreatedAt = now,
            UpdatedAt = now,
        };
        context.Assets.Add(row);
        await context.SaveChangesAsync(ct).ConfigureAwait(false);
        logger.LogDebug("Media {Id} ingested ({ContentType}, {Bytes} bytes)", row.Id, contentType, bytes.Length);
        return new MediaAssetRef(row.Id, hash);
    }

    public async Task<MediaAssetRef> IngestFromRefAsync(string sourceUrlOrPath, string tenantId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceUrlOrPath);
        // Only absolute http or https URIs are fetched; any other string is tried as a local file
        // path below.
        if (Uri.TryCreate(sourceUrlOrPath, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            // ResponseHeadersRead hands the body to IngestAsync as a stream; the named client is
            // the one AddMediaPostgres registers.
            using var response = await http.CreateClient("media-ingest").GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                throw new MediaFetchException($"Fetching {uri} failed with {(int)response.StatusCode}.");
            // The Content-Type header wins; without it the extension of the URL path decides, e.g.
            // /a/photo.jpg gives image/jpeg.
            var type = response.Content.Headers.ContentType?.MediaType ?? TypeOf(uri.AbsolutePath);
            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            return await IngestAsync(body, response.Content.Headers.ContentLength ?? -1, type, sourceUrlOrPath, tenantId, ct).ConfigureAwait(false);
        }

        if (!File.Exists(sourceUrlOrPath)) throw new MediaFetchException($"'{sourceUrlOrPath}' is neither an http(s) URL nor an existing file.");
        await using var file = File.OpenRead(sourceUrlOrPath);
        return await IngestAsync(file, file.Length, TypeOf(sourceUrlOrPath), sourceUrlOrPath, tenantId, ct).ConfigureAwait(false);
    }

    public async Task<MediaUploadTicket> IssueUploadTicketAsync(string contentType, string tenantId, CancellationToken ct)
    {
        await EnsureBucketAsync(ct).ConfigureAwait(false);
        var staging = $"staging/{tenantId}/{Guid.NewGuid():N}";
        // The client has 15 minutes to PUT its bytes here before it calls IngestStagedAsync with
        // the staging name.
        var url = await blobs.GetPresignedUrlAsync(Bucket, staging, TimeSpan.FromMinutes(15), PresignedUrlType.Put, ct).ConfigureAwait(false);
        return new MediaUploadTicket(url, staging);
    }

    public async Task<MediaAssetRef> IngestStagedAsync(string stagingObjectName, string tenantId, CancellationToken ct)
    {
        // The trailing slash matters: with tenant t1, staging/t10/x fails this ordinal prefix
        // check.
        if (!stagingObjectName.StartsWith($"staging/{tenantId}/", StringComparison.Ordinal))
            throw new MediaFetchException("The staging object does not belong to this tenant.");
        var metadata = await blobs.GetObjectMetadataAsync(Bucket, stagingObjectName, ct).ConfigureAwait(false);
        MediaAssetRef ingested;
        await using (var staged = await blobs.GetObjectAsync(Bucket, stagingObjectName, ct).ConfigureAwait(false))
        {
            ingested = await IngestAsync(staged, metadata.Size, metadata.ContentType ?? "application/octet-stream", stagingObjectName, tenantId, ct)
                .ConfigureAwait(false);
        }

        // Deleted only after IngestAsync returns and the read stream is disposed; if ingest
        // throws, the staged object stays.
        await blobs.DeleteObjectAsync(Bucket, stagingObjectName, ct).ConfigureAwait(false);
        return ingested;
    }

    public async Task<string> GetUrlAsync(Guid assetId, string tenantId, CancellationToken ct)
    {
        var row = await RowAsync(assetId, tenantId, ct).ConfigureAwait(false);
        // RowAsync has already thrown KeyNotFoundException for an unknown or other-tenant id; the
        // link stays valid for one hour.
        return await blobs.GetPresignedUrlAsync(Bucket, row.ObjectName, TimeSpan.FromHours(1), PresignedUrlType.Get, ct).ConfigureAwait(false);
    }

    public async Task<MediaAsset> GetAsync(Guid assetId, string tenantId, CancellationToken ct)
    {
        var row = await RowAsync(assetId, tenantId, ct).ConfigureAwait(false);
        return new MediaAsset(row.Id, row.ContentHash, row.ContentType, row.ByteSize, row.AltText, row.AltTextStatus);
    }

    /// <summary>
    /// Done keeps the enricher from overwriting alt text set here.
    /// </summary>
    public Task SetAltTextAsync(Guid assetId, string altText, string tenantId, CancellationToken ct)
        => UpdateAsync(assetId, tenantId, r => { r.AltText = altText; r.AltTextStatus = MediaAltTextStatus.Done; }, ct);

    /// <summary>
    /// Pending puts the asset back into the sweep, which only takes image content types.
    /// </summary>
    public Task RequeueAltTextAsync(Guid assetId, string tenantId, CancellationToken ct)
        => UpdateAsync(assetId, tenantId, r => r.AltTextStatus = MediaAltTextStatus.Pending, ct);

    private async Task UpdateAsync(Guid assetId, string tenantId, Action<MediaAssetRow> change, CancellationToken ct)
    {
        await using var context = await db.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Loaded tracked so the delegate's change is saved; the UpdatedAt bump also moves the
        // asset within the enricher's oldest-first order.
        var row = await context.Assets.FirstOrDefaultAsync(a => a.Id == assetId && a.TenantId == tenantId, ct).ConfigureAwait(false)
                  ?? throw new KeyNotFoundException($"Media asset {assetId} not found.");
        change(row);
        row.UpdatedAt = DateTime.UtcNow;
        await context.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    private async Task<MediaAssetRow> RowAsync(Guid assetId, string tenantId, CancellationToken ct)
    {
        await using var context = await db.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await context.Assets.AsNoTracking().FirstOrDefaultAsync(a => a.Id == assetId && a.TenantId == tenantId, ct).ConfigureAwait(false)
               ?? throw new KeyNotFoundException($"Media asset {assetId} not found.");
    }

    private async Task EnsureBucketAsync(CancellationToken ct)
    {
        if (!await blobs.BucketExistsAsync(Bucket, ct).ConfigureAwait(false))
            await blobs.CreateBucketAsync(Bucket, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Guesses from the file extension, e.g. photo.png gives image/png; an unknown or missing
    /// extension gives application/octet-stream.
    /// </summary>
    private static string TypeOf(string path)
        => ContentTypes.TryGetContentType(path, out var type) ? type : "application/octet-stream";
}
