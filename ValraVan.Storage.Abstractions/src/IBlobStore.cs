/*
 * Declares the contract for a bucket-and-object blob store. It covers bucket lifecycle, object
 * put, get, metadata, delete, copy and list, and presigned URLs. It also has a three-step upload:
 * StageUploadAsync returns a BlobStageResult, and afterwards CommitUploadAsync or
 * RollbackUploadAsync names the staged object by a stageId string. Commit needs a final path;
 * rollback needs only the stage id.
 */
using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions;

public interface IBlobStore
{
    Task CreateBucketAsync(string bucketName, CancellationToken cancellationToken = default);
    Task DeleteBucketAsync(string bucketName, CancellationToken cancellationToken = default);
    Task<bool> BucketExistsAsync(string bucketName, CancellationToken cancellationToken = default);
    Task<IEnumerable<string>> ListBucketsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The byte length is passed in size next to the stream rather than taken from it, so the
    /// caller must know the length before the upload starts. contentType and metadata may both be
    /// left null.
    /// </summary>
    Task PutObjectAsync(string bucketName, string objectName, Stream data, long size, string? contentType = null, IDictionary<string, string>? metadata = null, CancellationToken cancellationToken = default);
    Task<Stream> GetObjectAsync(string bucketName, string objectName, CancellationToken cancellationToken = default);
    Task<BlobMetadata> GetObjectMetadataAsync(string bucketName, string objectName, CancellationToken cancellationToken = default);
    Task DeleteObjectAsync(string bucketName, string objectName, CancellationToken cancellationToken = default);
    Task DeleteObjectsAsync(string bucketName, IEnumerable<string> objectNames, CancellationToken cancellationToken = default);
    Task<bool> ObjectExistsAsync(string bucketName, string objectName, CancellationToken cancellationToken = default);
    /// <summary>
    /// prefix narrows the listing by object name, and recursive defaults to false.
    /// </summary>
    Task<IEnumerable<BlobInfo>> ListObjectsAsync(string bucketName, string? prefix = null, bool recursive = false, CancellationToken cancellationToken = default);
    Task CopyObjectAsync(string sourceBucket, string sourceObject, string destBucket, string destObject, CancellationToken cancellationToken = default);
    /// <summary>
    /// expiresIn sets how long the URL lasts. urlType defaults to Get, and the Download and Upload
    /// enum aliases share the values of Get and Put, so passing either name gives the same URL
    /// kind.
    /// </summary>
    Task<string> GetPresignedUrlAsync(string bucketName, string objectName, TimeSpan expiresIn, PresignedUrlType urlType = PresignedUrlType.Get, CancellationToken cancellationToken = default);

    /// <summary>
    /// Stages bytes durably under an internal layout key for cross-store transactions.
    /// </summary>
    Task<BlobStageResult> StageUploadAsync(Stream data, string contentType, CancellationToken cancellationToken = default);

    /// <summary>
    /// Promotes a staged object to its final location and removes the staging object.
    /// </summary>
    Task CommitUploadAsync(string stageId, string finalPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a staged object after a failed commit.
    /// </summary>
    Task RollbackUploadAsync(string stageId, CancellationToken cancellationToken = default);
}
