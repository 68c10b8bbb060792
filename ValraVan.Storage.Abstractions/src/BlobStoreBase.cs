/*
 * Provides a base for blob store providers: subclasses supply the bucket and object operations,
 * and this class adds name checks and a two-phase upload built on them. StageUploadAsync writes an
 * upload to a staging bucket under a new id and records its SHA-256 checksum and size.
 * CommitUploadAsync later copies that staged object to its final bucket and name, then deletes the
 * staged copy. RollbackUploadAsync only deletes the staged copy. Callers keep the stage id from
 * the stage result and pass it to one of these two later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Storage.Abstractions;

/// <summary>
/// Base class for blob storage providers with default path-based two-phase upload implementations.
/// </summary>
public abstract class BlobStoreBase : IBlobStore
{
    // Regex patterns for bucket and object name validation
    private static readonly Regex ValidBucketNameRegex = new Regex(
        @"^[a-z0-9][a-z0-9\-\.]{1,61}[a-z0-9]$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches ".." only as a whole path segment, a leading forward slash, or any character 0x00 to
    /// 0x1F or 0x7F. So "a/../b" and "../x" match, while "a..b" does not.
    /// </summary>
    private static readonly Regex PathTraversalRegex = new Regex(
        @"(^|/)\.\.(/|$)|^/|[\x00-\x1f\x7f]",
        RegexOptions.Compiled);

    /// <summary>
    /// Bucket name used for staging uploads (temporary data during two-phase commits).
    /// </summary>
    protected const string StagingBucket = "staging";

    // IBlobStore implementation methods
    public abstract Task CreateBucketAsync(string bucketName, CancellationToken cancellationToken = default);
    public abstract Task DeleteBucketAsync(string bucketName, CancellationToken cancellationToken = default);
    public abstract Task<bool> BucketExistsAsync(string bucketName, CancellationToken cancellationToken = default);
    public abstract Task<IEnumerable<string>> ListBucketsAsync(CancellationToken cancellationToken = default);
    public abstract Task PutObjectAsync(
        string bucketName,
        string objectName,
        Stream data,
        long size,
        string contentType = null,
        IDictionary<string, string> metadata = null,
        CancellationToken cancellationToken = default);
    public abstract Task<Stream> GetObjectAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default);
    public abstract Task<BlobMetadata> GetObjectMetadataAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default);
    public abstract Task DeleteObjectAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default);
    public abstract Task DeleteObjectsAsync(
        string bucketName,
        IEnumerable<string> objectNames,
        CancellationToken cancellationToken = default);
    public abstract Task<bool> ObjectExistsAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default);
    public abstract Task<IEnumerable<BlobInfo>> ListObjectsAsync(
        string bucketName,
        string prefix = null,
        bool recursive = false,
        CancellationToken cancellationToken = default);
    public abstract Task CopyObjectAsync(
        string sourceBucket,
        string sourceObject,
        string destBucket,
        string destObject,
        CancellationToken cancellationToken = default);
    public abstract Task<string> GetPresignedUrlAsync(
        string bucketName,
        string objectName,
        TimeSpan expiresIn,
        PresignedUrlType urlType = PresignedUrlType.Get,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Validates a bucket name according to MinIO/S3 naming rules.
    /// </summary>
    protected static void ValidateBucketName(string bucketName)
    {
        if (string.IsNullOrWhiteSpace(bucketName))
        {
            throw new ArgumentException("Bucket name cannot be null or empty", nameof(bucketName));
        }

        // The regex below requires a letter or digit at each end with 1 to 61 allowed characters
        // between, which gives the same 3 to 63 limits. "ab" fails here, and "My-bucket" fails the
        // regex because of its capital letter.
        if (bucketName.Length < 3 || bucketName.Length > 63)
        {
            throw new ArgumentException("Bucket name must be between 3 and 63 characters", nameof(bucketName));
        }

        if (!ValidBucketNameRegex.IsMatch(bucketName))
        {
            throw new ArgumentException(
                "Invalid bucket name. Must contain only lowercase letters, numbers, hyphens, and periods",
                nameof(bucketName));
        }
    }

    /// <summary>
    /// Validates an object name according to MinIO/S3 naming rules.
    /// </summary>
    protected static void ValidateObjectName(string objectName)
    {
        if (string.IsNullOrWhiteSpace(objectName))
        {
            throw new ArgumentException("Object name cannot be null or empty", nameof(objectName));
        }

        // This runs before the checks below. A name such as "/x", or one holding a tab, therefore
        // gets the path traversal message rather than the absolute-path or control-character one.
        if (PathTraversalRegex.IsMatch(objectName))
        {
            throw new ArgumentException(
                "Invalid object name. Path traversal sequences are not allowed",
                nameof(objectName));
        }

        // The pattern above already matches a leading forward slash; this test also rejects a
        // leading backslash.
        if (objectName.StartsWith('/') || objectName.StartsWith('\\'))
        {
            throw new ArgumentException(
                "Invalid object name. Absolute paths are not allowed",
                nameof(objectName));
        }

        if (objectName.Any(c => c < 0x20 || c == 0x7F))
        {
            throw new ArgumentException(
                "Invalid object name. Control characters are not allowed",
                nameof(objectName));
        }
    }

    // Two-phase upload operations (default implementations)
    public async Task<BlobStageResult> StageUploadAsync(
        Stream data,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        // Seeking is needed because the stream is read to its end for the hash, then rewound and
        // read again for the upload, and its Length is used as the size.
        if (!data.CanSeek)
        {
            throw new ArgumentException(
                "Blob upload requires a seekable stream. Buffer the input to a MemoryStream if needed.",
                nameof(data));
        }

        // Format "N" gives 32 hex digits with no hyphens, so the staged object is named "temp/"
        // followed by those digits.
        var stageId = Guid.NewGuid().ToString("N");
        var tempPath = $"temp/{stageId}";

        // Ensure staging bucket exists
        if (!await BucketExistsAsync(StagingBucket, cancellationToken).ConfigureAwait(false))
        {
            await CreateBucketAsync(StagingBucket, cancellationToken).ConfigureAwait(false);
        }

        // Calculate checksum and size
        data.Position = 0;
        var checksum = await CalculateSHA256Async(data, cancellationToken).ConfigureAwait(false);
        var size = data.Length;
        // Hashing leaves the stream at its end, so without this second rewind PutObjectAsync would
        // get nothing left to read.
        data.Position = 0;

        // Upload to staging bucket
        await PutObjectAsync(
            StagingBucket,
            tempPath,
            data,
            size,
            contentType,
            new Dictionary<string, string>
            {
                ["staged-at"] = DateTime.UtcNow.ToString("O"),
                ["checksum"] = checksum
            },
            cancellationToken).ConfigureAwait(false);

        // The path returned is "staging/temp/" plus the id. CommitUploadAsync and
        // RollbackUploadAsync take the bare stage id, not this path.
        return new BlobStageResult(
            stageId,
            $"staging/{tempPath}",
            size,
            contentType,
            checksum);
    }

    /// <summary>
    /// The copy runs before the delete, so if the copy throws, the staged object remains for a
    /// retry or rollback. If the delete then throws, the object exists in both places.
    /// </summary>
    public async Task CommitUploadAsync(
        string stageId,
        string finalPath,
        CancellationToken cancellationToken = default)
    {
        // The staged name is rebuilt from the id the same way StageUploadAsync formed it, so the
        // two formats must stay in step.
        var tempPath = $"temp/{stageId}";
        var (bucket, objectName) = ParseFinalPath(finalPath);

        // Ensure target bucket exists
        if (!await BucketExistsAsync(bucket, cancellationToken).ConfigureAwait(false))
        {
            await CreateBucketAsync(bucket, cancellationToken).ConfigureAwait(false);
        }

        // Move from staging to final location
        await CopyObjectAsync(
            StagingBucket,
            tempPath,
            bucket,
            objectName,
            cancellationToken).ConfigureAwait(false);

        // Delete from staging
        await DeleteObjectAsync(StagingBucket, tempPath, cancellationToken).ConfigureAwait(false);
    }

    public async Task RollbackUploadAsync(
        string stageId,
        CancellationToken cancellationToken = default)
    {
        var tempPath = $"temp/{stageId}";
        // Any exception from the delete is caught and dropped, including cancellation, so rollback
        // itself never throws.
        try
        {
            await DeleteObjectAsync(StagingBucket, tempPath, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Ignore rollback failures
        }
    }

    /// <summary>
    /// Calculates SHA-256 checksum of a stream.
    /// </summary>
    protected static async Task<string> CalculateSHA256Async(Stream data, CancellationToken cancellationToken)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        // Reads from the stream's current position to its end and leaves it there.
        var hash = await sha256.ComputeHashAsync(data, cancellationToken).ConfigureAwait(false);
        // A SHA-256 hash is 32 bytes, which Base64 writes as 44 characters ending in one "=".
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Parses a finalPath into bucket and object name components.
    /// Format: "bucket/path/to/object" or just "path/to/object" (defaults to "data" bucket).
    /// </summary>
    protected static (string bucket, string objectName) ParseFinalPath(string finalPath)
    {
        // Splits at the first slash only, so "images/a/b.png" gives bucket "images" and object
        // "a/b.png". A name with no slash, such as "photo.png", goes to the "data" bucket. "/x"
        // gives an empty bucket name with object "x".
        var parts = finalPath.Split('/', 2);
        if (parts.Length != 2)
        {
            // Default to "data" bucket if no bucket specified
            return ("data", finalPath);
        }

        return (parts[0], parts[1]);
    }
}
