/*
 * Implements the blob store over one S3 client. Each bucket or object call validates names first,
 * outside the try, and then sends one SDK request (listing may send several pages). Failures are
 * wrapped in BlobStorageException, which carries the bucket name and, where there is one, the
 * object name. Bucket existence is judged from the account's bucket list, object existence from a
 * 404 on a metadata request. Downloads are read fully into memory.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using ValraVan.Storage.Abstractions;
using System.Collections.Generic;


namespace ValraVan.Storage.GFS3;

/// <summary>
/// GFS3 blob store
/// </summary>
public class GFS3BlobStore : BlobStoreBase
{
    private readonly IAmazonS3 _client;

    public GFS3BlobStore(IAmazonS3 client)
    {
        _client = client;
    }

    #region Bucket Management

    public override async Task CreateBucketAsync(string bucketName, CancellationToken cancellationToken = default)
    {
        // Validation runs outside the try, so its exceptions reach the caller unwrapped.
        ValidateBucketName(bucketName);

        try
        {
            // This is check then create. Existence comes from the account's bucket list, so if a
            // bucket is created between the two calls or is owned by another account, PutBucket
            // fails and that failure is wrapped.
            var exists = await BucketExistsAsync(bucketName, cancellationToken).ConfigureAwait(false);
            if (!exists)
            {
                await _client.PutBucketAsync(new PutBucketRequest
                {
                    BucketName = bucketName
                }, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is not BlobStorageException)
        {
            // The filter lets a BlobStorageException thrown by BucketExistsAsync pass through as
            // is instead of wrapping it a second time.
            throw new BlobStorageException($"Failed to create bucket '{bucketName}'", ex, bucketName: bucketName);
        }
    }

    public override async Task DeleteBucketAsync(string bucketName, CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);

        try
        {
            await _client.DeleteBucketAsync(new DeleteBucketRequest
            {
                BucketName = bucketName
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Unlike create, this catch wraps everything, and there is no existence check first. A
            // missing or non-empty bucket therefore surfaces as the SDK error inside
            // BlobStorageException.
            throw new BlobStorageException($"Failed to delete bucket '{bucketName}'", ex, bucketName: bucketName);
        }
    }

    public override async Task<bool> BucketExistsAsync(string bucketName, CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);

        try
        {
            var response = await _client.ListBucketsAsync(cancellationToken).ConfigureAwait(false);
            // Existence means the bucket appears in this account's bucket list, compared with
            // case-sensitive equality; a bucket owned by another account reports false. The SDK
            // leaves the list null when there are no buckets.
            return response.Buckets?.Any(b => b.BucketName == bucketName) == true;
        }
        catch (Exception ex)
        {
            throw new BlobStorageException($"Failed to check bucket existence '{bucketName}'", ex, bucketName: bucketName);
        }
    }

    public override async Task<IEnumerable<string>> ListBucketsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var response = await _client.ListBucketsAsync(cancellationToken).ConfigureAwait(false);
            // An empty array stands in when the SDK leaves Buckets null, so callers get an empty
            // sequence, never null.
            return response.Buckets?.Select(b => b.BucketName) ?? [];
        }
        catch (Exception ex)
        {
            throw new BlobStorageException("Failed to list buckets", ex);
        }
    }

    #endregion

    #region Object Operations

    public override async Task PutObjectAsync(
        string bucketName,
        string objectName,
        Stream data,
        long size,
        string? contentType = null,
        IDictionary<string, string>? metadata = null,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        try
        {
            var request = new PutObjectRequest
            {
                BucketName = bucketName,
                Key = objectName,
                InputStream = data
            };

            // Blank or whitespace content types are left unset on the request rather than sent
            // empty.
            if (!string.IsNullOrWhiteSpace(contentType))
            {
                request.ContentType = contentType;
            }

            // A null dictionary means no user metadata. Each entry is copied into the request's
            // metadata collection, and because the source is a dictionary, no key repeats.
            if (metadata != null)
            {
                foreach (var kvp in metadata)
                {
                    request.Metadata.Add(kvp.Key, kvp.Value);
                }
            }

            await _client.PutObjectAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any SDK or stream failure, including cancellation, is rethrown as
            // BlobStorageException with both names.
            throw new BlobStorageException(
                $"Failed to put object '{objectName}' in bucket '{bucketName}'",
                ex, bucketName, objectName);
        }
    }

    public override async Task<Stream> GetObjectAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        try
        {
            var response = await _client.GetObjectAsync(new GetObjectRequest
            {
                BucketName = bucketName,
                Key = objectName
            }, cancellationToken).ConfigureAwait(false);
            // Return a seekable MemoryStream by copying the response stream
            var memoryStream = new MemoryStream();
            // The whole object is buffered in memory, so a large object costs its full size in
            // RAM. The copy gives callers a seekable stream that is independent of the network
            // response.
            await response.ResponseStream.CopyToAsync(memoryStream, cancellationToken);
            memoryStream.Position = 0; // Reset position to beginning
            return memoryStream;
        }
        catch (Exception ex)
        {
            throw new BlobStorageException(
                $"Failed to get object '{objectName}' from bucket '{bucketName}'",
                ex, bucketName, objectName);
        }
    }

    public override async Task<BlobMetadata?> GetObjectMetadataAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        try
        {
            var response = await _client.GetObjectMetadataAsync(new GetObjectMetadataRequest
            {
                BucketName = bucketName,
                Key = objectName
            }, cancellationToken).ConfigureAwait(false);

            // Metadata keys are copied as the SDK returns them into a plain dictionary owned by
            // the result.
            var metadata = new Dictionary<string, string>();
            foreach (string key in response.Metadata.Keys)
            {
                metadata[key] = response.Metadata[key];
            }

            // This method always returns a value. A missing object raises an SDK error with status
            // 404, which the catch wraps, so null never comes from here.
            return new BlobMetadata
            {
                ObjectName = objectName,
                Size = response.ContentLength,
                ContentType = response.Headers.ContentType,
                ETag = response.ETag,
                LastModified = response.LastModified,
                Metadata = metadata
            };
        }
        catch (Exception ex)
        {
            throw new BlobStorageException(
                $"Failed to get metadata for '{objectName}' in bucket '{bucketName}'",
                ex, bucketName, objectName);
        }
    }

    public override async Task DeleteObjectAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        try
        {
            await _client.DeleteObjectAsync(new DeleteObjectRequest
            {
                BucketName = bucketName,
                Key = objectName
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new BlobStorageException(
                $"Failed to delete object '{objectName}' from bucket '{bucketName}'",
                ex, bucketName, objectName);
        }
    }

    public override async Task DeleteObjectsAsync(
        string bucketName,
        IEnumerable<string> objectNames,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);

        // The sequence is materialized once, so validation and request building see the same
        // names. An array is reused without copying.
        var names = objectNames as string[] ?? objectNames.ToArray();
        // Every name is validated before any request is sent, so one bad name stops the whole
        // batch and nothing is deleted.
        foreach (var name in names)
        {
            ValidateObjectName(name);
        }

        try
        {
            // The SDK leaves a request's lists null until set.
            var request = new DeleteObjectsRequest
            {
                BucketName = bucketName,
                Objects = []
            };

            // All names go into one request, in input order and with no version ids. Duplicates
            // are sent as given.
            foreach (var name in names)
            {
                request.Objects.Add(new KeyVersion { Key = name });
            }

            await _client.DeleteObjectsAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The error names only the bucket, since several objects are involved.
            throw new BlobStorageException(
                $"Failed to delete objects from bucket '{bucketName}'",
                ex, bucketName: bucketName);
        }
    }

    public override async Task<bool> ObjectExistsAsync(
        string bucketName,
        string objectName,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        try
        {
            // A metadata request tests existence without transferring the body.
            await _client.GetObjectMetadataAsync(new GetObjectMetadataRequest
            {
                BucketName = bucketName,
                Key = objectName
            }, cancellationToken).ConfigureAwait(false);

            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // Only a 404 means absent. Other statuses, such as 403, are wrapped and thrown, not
            // reported as false.
            return false;
        }
        catch (Exception ex)
        {
            throw new BlobStorageException(
                $"Failed to check existence of '{objectName}' in bucket '{bucketName}'",
                ex, bucketName, objectName);
        }
    }

    public override async Task<IEnumerable<BlobInfo>> ListObjectsAsync(
        string bucketName,
        string? prefix = null,
        bool recursive = false,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        // A blank prefix is neither validated nor sent, so the whole bucket is listed.
        if (!string.IsNullOrWhiteSpace(prefix))
        {
            ValidateObjectName(prefix);
        }

        try
        {
            var results = new List<BlobInfo>();

            var request = new ListObjectsV2Request
            {
                BucketName = bucketName
            };

            if (!string.IsNullOrWhiteSpace(prefix))
            {
                request.Prefix = prefix;
            }

            if (!recursive)
            {
                // With the delimiter, keys below the next slash after the prefix collapse into
                // common prefixes. For example, prefix "a/" with keys "a/x.txt" and "a/b/y.txt"
                // yields the file "a/x.txt" and the directory "a/b/". A recursive listing returns
                // both keys as files.
                request.Delimiter = "/";
            }

            ListObjectsV2Response response;
            // Pages are fetched until a response is no longer truncated. Each round passes the
            // previous NextContinuationToken, and a null IsTruncated also ends the loop. All pages
            // are gathered in memory before returning.
            do
            {
                response = await _client.ListObjectsV2Async(request, cancellationToken).ConfigureAwait(false);

                // A page may carry no objects list, so an empty array is used instead. A missing
                // Size becomes 0.
                foreach (var obj in response.S3Objects ?? [])
                {
                    results.Add(new BlobInfo
                    {
                        ObjectName = obj.Key,
                        Size = obj.Size ?? 0,
                        LastModified = obj.LastModified,
                        ETag = obj.ETag,
                        IsDirectory = false
                    });
                }

                // Including "directories" (common prefixes)
                if (!recursive && response.CommonPrefixes != null)
                {
                    foreach (var prefixItem in response.CommonPrefixes)
                    {
                        // Directory entries carry only the prefix string, which ends with the
                        // delimiter, and leave the date and ETag unset.
                        results.Add(new BlobInfo
                        {
                            ObjectName = prefixItem,
                            Size = 0,
                            IsDirectory = true
                        });
                    }
                }

                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated == true);

            return results;
        }
        catch (Exception ex)
        {
            throw new BlobStorageException(
                $"Failed to list objects in bucket '{bucketName}'",
                ex, bucketName: bucketName);
        }
    }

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

        try
        {
            await _client.CopyObjectAsync(new CopyObjectRequest
            {
                SourceBucket = sourceBucket,
                SourceKey = sourceObject,
                DestinationBucket = destBucket,
                DestinationKey = destObject
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Failures report the source bucket and object. The destination appears only in the
            // message.
            throw new BlobStorageException(
                $"Failed to copy '{sourceObject}' from '{sourceBucket}' to '{destBucket}/{destObject}'",
                ex, bucketName: sourceBucket, objectName: sourceObject);
        }
    }

    /// <summary>
    /// This method is not async, so validation errors and wrapped signing errors are thrown by the
    /// call itself rather than through the returned task.
    /// </summary>
    public override Task<string?> GetPresignedUrlAsync(
        string bucketName,
        string objectName,
        TimeSpan expiresIn,
        PresignedUrlType urlType = PresignedUrlType.Get,
        CancellationToken cancellationToken = default)
    {
        ValidateBucketName(bucketName);
        ValidateObjectName(objectName);

        try
        {
            // Expiry is absolute, counted from now in UTC: an expiresIn of 15 minutes gives a link
            // valid until now plus 15 minutes. Any urlType other than Get signs a PUT upload link.
            var request = new GetPreSignedUrlRequest
            {
                BucketName = bucketName,
                Key = objectName,
                Expires = DateTime.UtcNow.Add(expiresIn),
                Verb = urlType == PresignedUrlType.Get ? HttpVerb.GET : HttpVerb.PUT,
                // The request signs for HTTPS unless told otherwise; a store reached over plain
                // HTTP (UseSSL=false) needs its links on HTTP too.
                Protocol = _client.Config.UseHttp ? Protocol.HTTP : Protocol.HTTPS
            };

            // Signing happens locally from the client's credentials and config, and no request is
            // sent.
            var url = _client.GetPreSignedURL(request);
            return Task.FromResult<string?>(url);
        }
        catch (Exception ex)
        {
            throw new BlobStorageException(
                $"Failed to generate presigned URL for '{objectName}' in bucket '{bucketName}'",
                ex, bucketName, objectName);
        }
    }

    #endregion
}
