using System.Security.Cryptography;

using System.Text.Json;

using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Options;

namespace ValraVan.Storage.FileSystem;

/// <summary>
/// Stores blobs on a locally or network-attached filesystem.
/// </summary>
/// <remarks>
/// Data shares a root with its own metadata, so the two cannot disagree about
/// which buckets exist — see <see cref="BlobPath" />. Objects are written to a
/// staging file beside their destination and renamed into place, so a failed or
/// abandoned transfer never displaces what was there before.
/// <para>
/// The store neither throttles, caches, nor virus-scans; anything in front of it
/// in a pipeline does.
/// </para>
/// </remarks>
public sealed class FileSystemBlobStore : BlobStoreBase
{
    private const string MetadataRoot = ".meta";
    private const string MetadataSuffix = ".json";

    private readonly string _root;
    private readonly FileSystemBlobOptions _options;
    private readonly Lazy<BlobUrlSignature> _signer;

    /// <param name="options">The settings to apply.</param>
    public FileSystemBlobStore(IOptions<FileSystemBlobOptions> options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Options are read once. Later changes to the bound settings do not reach an existing
        // store.
        _options = options.Value;

        if (string.IsNullOrWhiteSpace(_options.RootPath))
        {
            throw new InvalidOperationException(
                "Blobs:FileSystem:RootPath must be set — a blob store with no root would put its objects " +
                "wherever the process happened to start.");
        }

        // The root is made absolute once, so a relative setting is resolved against the working
        // directory at construction, not at each call.
        _root = Path.GetFullPath(_options.RootPath);
        // Creating the root up front lets listing methods enumerate it without checking that it
        // exists first.
        Directory.CreateDirectory(_root);

        // Lazy, so a host that never mints a presigned URL never touches — or
        // creates — the key file.
        _signer = new Lazy<BlobUrlSignature>(() =>
            BlobUrlSignature.FromKeyFile(
                string.IsNullOrWhiteSpace(_options.SigningKeyPath)
                    ? Path.Combine(_root, ".blobkey")
                    : _options.SigningKeyPath));
    }

    /// <summary>
    /// The signer the read controller verifies against — exposed so the host maps
    /// exactly the routes this store minted.
    /// </summary>
    public BlobUrlSignature Signer => _signer.Value;

    /// <inheritdoc />
    public override Task CreateBucketAsync(
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);

        // Idempotent, and safe with concurrent callers.
        Directory.CreateDirectory(BlobPath.BucketRoot(_root, bucketName));

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override Task DeleteBucketAsync(
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);

        var directory = BlobPath.BucketRoot(_root, bucketName);

        if (!Directory.Exists(directory))
        {
            return Task.CompletedTask;
        }

        // Metadata lives under a separate root, so a bucket holding only leftover staging files
        // still counts as not empty here.
        if (Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories).Any())
        {
            throw new BlobStorageException($"The bucket '{bucketName}' is not empty.", bucketName);
        }

        // Folders left behind by deleted nested objects are removed deepest first.
        foreach (var sub in Directory.EnumerateDirectories(directory, "*", SearchOption.AllDirectories)
                                     .OrderByDescending(d => d.Length))
        {
            Directory.Delete(sub);
        }

        Directory.Delete(directory);
        // The metadata tree is removed only after the data directory is gone. A bucket refused as
        // non-empty therefore keeps its records.
        DeleteMetadataTree(bucketName);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override Task<bool> BucketExistsAsync(
        string bucketName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        return Task.FromResult(Directory.Exists(BlobPath.BucketRoot(_root, bucketName)));
    }

    /// <inheritdoc />
    public override Task<IEnumerable<string>> ListBucketsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IEnumerable<string>>(
            Directory.EnumerateDirectories(_root)
                     .Select(Path.GetFileName)
                     .Where(name => name is not null && !name.StartsWith('.'))
                     .Select(name => name!)
                     .OrderBy(name => name, StringComparer.Ordinal)
                     .ToList());

    /// <inheritdoc />
    public override async Task PutObjectAsync(
        string bucketName,
        string objectName,
        Stream data,
        long size,
        string? contentType = null,
        IDictionary<string, string>? metadata = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        var destination = BlobPath.Resolve(_root, bucketName, objectName);
        // Parent folders for nested names are created on demand. The staging file needs them too,
        // since it sits beside the destination.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // Fresh per write, so two callers writing the same key never share a
        // staging file.
        var staging = destination + ".partial-" + Guid.NewGuid().ToString("N");

        long written;
        string etag;

        try
        {
            await using (var output = new FileStream(
                             staging,
                             FileMode.CreateNew,
                             FileAccess.Write,
                             FileShare.None,
                             bufferSize: 81920,
                             useAsync: true))
            {
                await data.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                // Size is taken from what was actually written, not from the size argument, so the
                // record describes the bytes on disk.
                written = output.Length;
            }

            // Hashing the staging file before the rename means the ETag covers exactly the bytes
            // that are moved into place.
            etag = await ComputeETagAsync(staging, cancellationToken).ConfigureAwait(false);

            // Same volume, so this is a rename, not a copy — and it either
            // happens or it did not.
            File.Move(staging, destination, overwrite: true);
        }
        catch
        {
            TryDelete(staging);
            throw;
        }

        // The record is written only after the bytes are in place. If this step fails, the object
        // exists with no record, and reads fall back to recomputing the ETag.
        await WriteMetadataAsync(
                bucketName,
                objectName,
                new StoredMetadata(
                    ContentType: contentType,
                    ETag: etag,
                    Size: written,
                    Metadata: metadata is null
                        ? new Dictionary<string, string>(StringComparer.Ordinal)
                        : new Dictionary<string, string>(metadata, StringComparer.Ordinal)),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public override Task<Stream> GetObjectAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        var path = BlobPath.Resolve(_root, bucketName, objectName);

        if (!File.Exists(path))
        {
            throw NotFound(bucketName, objectName);
        }

        // FileShare.Delete lets a concurrent delete or overwrite-by-rename proceed while this
        // reader is open. The reader keeps the bytes it opened. The caller owns the returned
        // stream and must dispose it.
        Stream stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            bufferSize: 81920,
            useAsync: true);

        // The stream is opened synchronously. The task is already complete when returned.
        return Task.FromResult(stream);
    }

    /// <inheritdoc />
    public override async Task<BlobMetadata> GetObjectMetadataAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        var path = BlobPath.Resolve(_root, bucketName, objectName);
        var file = new FileInfo(path);

        if (!file.Exists)
        {
            throw NotFound(bucketName, objectName);
        }

        var stored = await ReadMetadataAsync(bucketName, objectName, cancellationToken).ConfigureAwait(false);

        // The record is discarded if it does not describe this content — an
        // ETag computed for other bytes attested to bytes that are not here.
        // Recomputing costs a read of the file, and is correct.
        var etag = stored is not null && stored.Size == file.Length
            ? stored.ETag
            : await ComputeETagAsync(path, cancellationToken).ConfigureAwait(false);

        return new BlobMetadata
        {
            ObjectName = objectName,
            Size = file.Length,
            ContentType = stored?.ContentType,
            ETag = etag,
            LastModified = file.LastWriteTimeUtc,
            Metadata = stored?.Metadata ?? new Dictionary<string, string>(StringComparer.Ordinal)
        };
    }

    /// <inheritdoc />
    public override Task DeleteObjectAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        var path = BlobPath.Resolve(_root, bucketName, objectName);

        // Idempotent: deleting a key that is not there succeeds.
        TryDelete(path);
        // The record is removed after the bytes. If the first delete throws, the record stays.
        TryDelete(MetadataPath(bucketName, objectName));
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public override async Task DeleteObjectsAsync(
        string bucketName,
        IEnumerable<string> objectNames,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(objectNames);

        // One request per name — there is no multi-object transaction here.
        // Deleting with no network cost makes that loop honest.
        foreach (var objectName in objectNames)
        {
            // Each name is validated and deleted on its own. A failure partway leaves earlier
            // deletions done.
            await DeleteObjectAsync(bucketName, objectName, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public override Task<bool> ObjectExistsAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        try
        {
            // A name that path resolution rejects with a BlobStorageException is reported as
            // absent rather than as an error.
            return Task.FromResult(File.Exists(BlobPath.Resolve(_root, bucketName, objectName)));
        }
        catch (BlobStorageException)
        {
            return Task.FromResult(false);
        }
    }

    /// <inheritdoc />
    public override Task<IEnumerable<BlobInfo>> ListObjectsAsync(
        string bucketName,
        string? prefix = null,
        bool recursive = false,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);

        if (!string.IsNullOrWhiteSpace(prefix))
        {
            // Only a non-blank prefix is validated. A null or empty one lists the whole bucket.
            ValidateObjectName(prefix);
        }

        var root = BlobPath.BucketRoot(_root, bucketName);

        if (!Directory.Exists(root))
        {
            // A missing bucket lists as empty rather than throwing.
            return Task.FromResult<IEnumerable<BlobInfo>>(Array.Empty<BlobInfo>());
        }

        var all = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => new { Path = path, Name = BlobPath.ObjectNameOf(root, path) })

            // Staging files live under the same bucket root.
            .Where(entry => !IsInternal(entry.Name))
            .Where(entry => string.IsNullOrEmpty(prefix) || entry.Name.StartsWith(prefix, StringComparison.Ordinal))
            .ToList();

        if (recursive)
        {
            return Task.FromResult<IEnumerable<BlobInfo>>(
                all.Select(entry => Describe(entry.Path, entry.Name))
                   .OrderBy(info => info.ObjectName, StringComparer.Ordinal)
                   .ToList());
        }

        // One level deep: children keep their name, anything nested becomes a
        // directory marker carrying the common portion.
        var direct = new List<BlobInfo>();
        var directories = new SortedSet<string>(StringComparer.Ordinal);
        // A null prefix gives depth 0, so the top level of the bucket is listed.
        var depth = prefix?.Length ?? 0;

        foreach (var entry in all)
        {
            // The search starts at the prefix length, so only a '/' past the prefix counts. With
            // prefix "a/", "a/x.txt" has none and is listed as itself, while "a/b/c.txt" finds the
            // slash at index 3 and folds into the marker "a/b/".
            var slash = entry.Name.IndexOf('/', depth);

            if (slash < 0)
            {
                direct.Add(Describe(entry.Path, entry.Name));
            }
            else
            {
                // The marker keeps its trailing '/'. Several files under one folder add the same
                // string, and the set keeps one copy in ordinal order.
                directories.Add(entry.Name[..(slash + 1)]);
            }
        }

        direct.AddRange(
            directories.Select(path => new BlobInfo { ObjectName = path, Size = 0, IsDirectory = true }));

        return Task.FromResult<IEnumerable<BlobInfo>>(
            direct.OrderBy(info => info.ObjectName, StringComparer.Ordinal).ToList());
    }

    /// <inheritdoc />
    /// <remarks>
    /// Not atomic — the bytes and their metadata record are written one after
    /// the other.
    /// </remarks>
    public override async Task CopyObjectAsync(
        string sourceBucket,
        string sourceObject,
        string destBucket,
        string destObject,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(sourceBucket);
        ValidateObjectName(sourceObject);
        ValidateBucketName(destBucket);
        ValidateObjectName(destObject);

        var source = BlobPath.Resolve(_root, sourceBucket, sourceObject);

        if (!File.Exists(source))
        {
            throw NotFound(sourceBucket, sourceObject);
        }

        var destination = BlobPath.Resolve(_root, destBucket, destObject);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        // Stage then rename, so the same interruption guarantee Put gives holds
        // here — a failed copy never leaves a half-written destination.
        var staging = destination + ".partial-" + Guid.NewGuid().ToString("N");

        try
        {
            // The staging name is fresh, so overwrite is off. A collision would mean another
            // writer's file, and this throws instead of clobbering it.
            File.Copy(source, staging, overwrite: false);
            File.Move(staging, destination, overwrite: true);
        }
        catch
        {
            TryDelete(staging);
            throw;
        }

        // The record follows the bytes — a copy that left the destination with
        // no ETag or content type would be an object nothing could verify.
        var stored = await ReadMetadataAsync(
            sourceBucket,
            sourceObject,
            cancellationToken).ConfigureAwait(false);

        // If the source has no readable record, none is written for the destination.
        if (stored is not null)
        {
            await WriteMetadataAsync(destBucket, destObject, stored, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public override Task<string> GetPresignedUrlAsync(
        string bucketName,
        string objectName,
        TimeSpan expiresIn,
        PresignedUrlType urlType = PresignedUrlType.Download,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        // Without a host to serve them from, this store has no links to give —
        // and a link that cannot be followed is not a degraded answer, it is
        // the wrong kind of answer.
        if (string.IsNullOrWhiteSpace(_options.PublicBaseUrl))
        {
            throw new BlobStorageException(
                "Blobs:FileSystem:PublicBaseUrl is not set, so there is no address to build a link from. " +
                "A presigned URL for a filesystem store points back at this host — set it to the origin " +
                "browsers reach this instance on.",
                bucketName,
                objectName);
        }

        // A zero or negative expiry falls back to the configured default rather than minting a
        // link that is already expired.
        var lifetime = expiresIn > TimeSpan.Zero ? expiresIn : _options.DefaultUrlLifetime;
        var expires = DateTimeOffset.UtcNow + lifetime;

        var query = _signer.Value.Sign(bucketName, objectName, urlType, expires);

        // Each segment is escaped on its own, so a name's '/' stays a separator.
        var encodedName = string.Join(
            '/',
            objectName.Split('/').Select(Uri.EscapeDataString));

        // TrimEnd avoids a double '/' when the base URL ends with one. The query string from the
        // signer is appended as returned.
        var url = $"{_options.PublicBaseUrl.TrimEnd('/')}/blobs/{Uri.EscapeDataString(bucketName)}/{encodedName}{query}";
        return Task.FromResult(url);
    }

    #region Private helpers

    private static BlobInfo Describe(string path, string objectName)
    {
        var info = new FileInfo(path);

        return new BlobInfo
        {
            ObjectName = objectName,
            Size = info.Length,
            LastModified = info.LastWriteTimeUtc,

            // The metadata file is not read here — listing stays a directory
            // walk, and an ETag costs a document read of its own to obtain.
            ETag = null,
            IsDirectory = false,
        };
    }

    /// <summary>
    /// Files this store keeps beside the objects it is asked about.
    /// </summary>
    /// <remarks>
    /// Staging files sit next to their destination in the bucket root, so a
    /// listing has to pass over them.
    /// </remarks>
    private static bool IsInternal(string objectName) =>
        objectName.Contains(".partial-", StringComparison.Ordinal);

    /// <summary>
    /// The record for "x/y.bin" in bucket "b" lives at ".meta/b/x/y.bin.json", so record paths
    /// mirror object paths under their own root.
    /// </summary>
    private string MetadataPath(string bucket, string objectName) =>
        BlobPath.Resolve(_root, MetadataRoot, bucket + "/" + objectName + MetadataSuffix);

    private void DeleteMetadataTree(string bucket)
    {
        // The metadata root is passed as the base so the bucket folder resolves under ".meta"
        // rather than beside the data.
        var directory = BlobPath.BucketRoot(Path.Combine(_root, MetadataRoot), bucket);

        if (Directory.Exists(directory))
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    private async Task WriteMetadataAsync(
        string bucket,
        string objectName,
        StoredMetadata metadata,
        CancellationToken ct)
    {
        var path = MetadataPath(bucket, objectName);
        // The record's folder may not exist yet for a nested name, or for a copy into a fresh
        // bucket.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // FileMode.Create truncates any earlier record, so a rewrite never leaves trailing bytes
        // from a longer document.
        await using var output = new FileStream(
            path,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 4096,
            useAsync: true);

        await JsonSerializer.SerializeAsync(output, metadata, cancellationToken: ct).ConfigureAwait(false);
    }

    private async Task<StoredMetadata?> ReadMetadataAsync(
        string bucket,
        string objectName,
        CancellationToken ct)
    {
        var path = MetadataPath(bucket, objectName);

        // A missing record returns null, and callers treat null as "no record" the same way they
        // treat an unreadable one.
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            // Shared, so a concurrent delete does not make this fail with a
            // sharing violation.
            await using var input = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete,
                bufferSize: 4096,
                useAsync: true);

            return await JsonSerializer.DeserializeAsync<StoredMetadata>(input, cancellationToken: ct)
                                       .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // A record that cannot be read is treated as no record — the bytes
            // are still there, and the ETag is recomputable from them.
            return null;
        }
    }

    private static async Task<string> ComputeETagAsync(string path, CancellationToken ct)
    {
        await using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete,
            bufferSize: 81920,
            useAsync: true);

        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        // The ETag is 64 lowercase hex digits wrapped in double quotes, 66 characters in all.
        // Stored records and recomputed values must keep this same form to compare equal.
        return "\"" + Convert.ToHexStringLower(hash) + "\"";
    }

    private static void TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw for a missing file. Only a missing directory needs
            // catching, and other errors still propagate.
            File.Delete(path);
        }
        catch (DirectoryNotFoundException)
        {
        }
    }

    /// <summary>
    /// The exception carries both names so callers can tell which key was absent.
    /// </summary>
    private static BlobStorageException NotFound(string bucket, string objectName) =>
        new($"No object '{objectName}' in bucket '{bucket}'.", bucket, objectName);

    #endregion

    #region Nested types

    /// <summary>
    /// The object metadata document — held in one place, because reading and
    /// writing it from two shapes is how the two drift apart.
    /// </summary>
    private sealed record StoredMetadata(
        string? ContentType,
        string ETag,
        long Size,
        Dictionary<string, string> Metadata);

    #endregion
}
