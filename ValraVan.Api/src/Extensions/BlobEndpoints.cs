using System.Text.Json;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.FileSystem;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Serves and receives local-backed blob objects – the filesystem plane that
/// makes the signed URLs <see cref="FileSystemBlobStore"/> mints resolvable.
/// The endpoints are deliberately thin: they read the URL's
/// <c>op</c>/<c>exp</c>/<c>sig</c> parameters, let the store's signer validate
/// them (the verb must match and the signature must verify), then delegate to
/// the store. Fails closed: a missing parameter, an invalid signature or the
/// wrong verb all 403 without touching the store.
/// </summary>
public static class BlobEndpoints
{
    public static void MapLocalBlobs(this IEndpointRouteBuilder app)
    {
        // Mapping fails at startup rather than on the first request.
        ArgumentNullException.ThrowIfNull(app);
        // Only the filesystem blob driver registers the store these endpoints serve; under any
        // other driver (GFS3 hands out its own presigned URLs) there is nothing to map.
        if (!app.ServiceProvider.GetRequiredService<IServiceProviderIsService>().IsService(typeof(FileSystemBlobStore)))
            return;

        // GET — verified download. AllowAnonymous: the signature IS the authorisation, exactly
        // like S3 presigned URLs (no bearer to attach, and none is forwarded here).
        app.MapGet("/blobs/{bucket}/{**objectName}", async (
            string bucket, string objectName,
            HttpContext http,
            FileSystemBlobStore store,
            CancellationToken ct) =>
        {
            // The 403 is decided from the query alone, before the store is touched, so an unsigned
            // request cannot probe which objects exist.
            if (!Authorised(http, store, bucket, objectName, PresignedUrlType.Download))
            {
                return Results.Json(new { error = "not_signed" }, statusCode: StatusCodes.Status403Forbidden);
            }

            BlobMetadata metadata;
            try
            {
                metadata = await store.GetObjectMetadataAsync(bucket, objectName, ct);
            }
            catch (BlobStorageException)
            {
                return Results.NotFound();
            }

            // Metadata is read first so a missing object becomes a 404; the stream itself is
            // opened only after that lookup succeeds.
            var stream = await store.GetObjectAsync(bucket, objectName, ct);
            // Range processing lets clients resume or fetch parts of a download; no ETag is sent,
            // so only Last-Modified backs conditional requests.
            return Results.Stream(
                stream,
                contentType: metadata.ContentType ?? "application/octet-stream",
                fileDownloadName: null,
                lastModified: metadata.LastModified is { } lastModified
                    ? new DateTimeOffset(lastModified)
                    : null,
                entityTag: null,
                enableRangeProcessing: true);
        }).AllowAnonymous();

        // PUT — verified upload. The body is streamed straight through to the
        // store so large objects never buffer in the Gateway.
        app.MapPut("/blobs/{bucket}/{**objectName}", async (
            string bucket, string objectName,
            HttpContext http,
            FileSystemBlobStore store,
            CancellationToken ct) =>
        {
            if (!Authorised(http, store, bucket, objectName, PresignedUrlType.Upload))
            {
                return Results.Json(new { error = "not_signed" }, statusCode: StatusCodes.Status403Forbidden);
            }

            // A request without Content-Length is passed to the store with a length of 0.
            await store.PutObjectAsync(
                bucket,
                objectName,
                http.Request.Body,
                http.Request.ContentLength ?? 0,
                http.Request.ContentType,
                cancellationToken: ct);

            // The Location header echoes the route values, so it points at the same signed-URL
            // path shape the GET serves.
            return Results.Created($"/blobs/{bucket}/{objectName}", null);
        }).AllowAnonymous();
    }

    /// <summary>
    /// The URL's embedded verb must equal the route's verb (a GET link can never
    /// authorise a PUT) AND the signature/expiry pair must verify — both checks
    /// live in the shared helpers, here only wired to the three URL params.
    /// </summary>
    private static bool Authorised(
        HttpContext http,
        FileSystemBlobStore store,
        string bucket,
        string objectName,
        PresignedUrlType attempting)
    {
        // Verb binding is what keeps a downloaded link from uploading (and vice versa).
        if (BlobUrlSignature.VerbOf(http.Request.Query["op"]) != attempting)
        {
            // An absent or unrecognised op also lands here, so an unsigned URL is refused before
            // the signer runs.
            return false;
        }

        // The current UTC time is passed in so the signer compares it against the exp parameter; a
        // link past its expiry fails here even with a valid signature.
        return store.Signer.IsValid(
            bucket,
            objectName,
            attempting,
            http.Request.Query["exp"],
            http.Request.Query["sig"],
            DateTimeOffset.UtcNow);
    }
}
