/*
 * Tests the upload staging and object-name checks that BlobStoreBase adds on top of its abstract
 * storage operations. MemoryBlobStore, an in-memory subclass, keeps objects in a dictionary keyed
 * by bucket and name. A staged upload is committed to a path whose first segment names the bucket.
 * The test then checks the stored bytes and that nothing is left in the staging bucket.
 */
using System.Security.Cryptography;
using ValraVan.Storage.Abstractions;

namespace ValraVan.Tests.Storage.Abstractions;

public class BlobStoreBaseTests
{
    [Fact]
    public async Task Staged_upload_commits_to_the_bucket_named_by_the_path_and_leaves_staging_empty()
    {
        var store = new MemoryBlobStore();
        var bytes = "hello blob"u8.ToArray();

        // The stream starts at offset 4, yet Size and Checksum cover all bytes, so staging reads
        // from the start of the stream.
        var staged = await store.StageUploadAsync(new MemoryStream(bytes) { Position = 4 }, "text/plain");
        // images becomes the bucket and a/b.txt the object name.
        await store.CommitUploadAsync(staged.StageId, "images/a/b.txt");
        // Rolling back an unknown stage id must not throw.
        await store.RollbackUploadAsync("unknown");

        Assert.Equal(bytes.Length, staged.Size);
        // The checksum is the Base64 SHA-256 of the full content.
        Assert.Equal(Convert.ToBase64String(SHA256.HashData(bytes)), staged.Checksum);
        Assert.Equal(bytes, store.Objects[("images", "a/b.txt")]);
        Assert.DoesNotContain(store.Objects.Keys, k => k.Bucket == "staging");
    }

    [Fact]
    public async Task Staging_rejects_a_stream_that_cannot_seek()
    {
        var store = new MemoryBlobStore();
        // A non-seekable stream is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => store.StageUploadAsync(new NonSeekable(), "x"));
    }

    [Theory]
    [InlineData("a/../b", false)]
    [InlineData("../etc", false)]
    [InlineData("/abs", false)]
    [InlineData("\\abs", false)]
    [InlineData("bad\u0001name", false)]
    [InlineData("a..b/c.txt", true)]
    [InlineData("dir/ünï.txt", true)]
    public void Object_names_with_traversal_absolute_paths_or_control_characters_are_rejected(string name, bool valid)
    {
        var error = Record.Exception(() => MemoryBlobStore.CheckObjectName(name));
        Assert.Equal(valid, error is null);
    }

    private sealed class NonSeekable : MemoryStream
    {
        /// <summary>
        /// Only CanSeek changes; reading still works as in MemoryStream.
        /// </summary>
        public override bool CanSeek => false;
    }

    /// <summary>Keeps objects in a dictionary so the base class's own staging logic can run.</summary>
    private sealed class MemoryBlobStore : BlobStoreBase
    {
        /// <summary>
        /// Public, so tests can inspect stored bytes directly.
        /// </summary>
        public Dictionary<(string Bucket, string Name), byte[]> Objects { get; } = new();
        /// <summary>
        /// Records created buckets so BucketExistsAsync and ListBucketsAsync answer from them.
        /// </summary>
        private readonly HashSet<string> _buckets = new();

        /// <summary>
        /// Exposes the base class's protected ValidateObjectName to the name test.
        /// </summary>
        public static void CheckObjectName(string name) => ValidateObjectName(name);

        public override Task CreateBucketAsync(string bucketName, CancellationToken ct = default) { _buckets.Add(bucketName); return Task.CompletedTask; }
        public override Task DeleteBucketAsync(string bucketName, CancellationToken ct = default) => Task.CompletedTask;
        public override Task<bool> BucketExistsAsync(string bucketName, CancellationToken ct = default) => Task.FromResult(_buckets.Contains(bucketName));
        public override Task<IEnumerable<string>> ListBucketsAsync(CancellationToken ct = default) => Task.FromResult<IEnumerable<string>>(_buckets);
        public override async Task PutObjectAsync(string bucketName, string objectName, Stream data, long size, string contentType = null!, IDictionary<string, string> metadata = null!, CancellationToken ct = default)
        {
            // Copies the data into an array of its own, so the stored bytes do not depend on the
            // caller's stream afterwards.
            var copy = new MemoryStream();
            await data.CopyToAsync(copy, ct);
            Objects[(bucketName, objectName)] = copy.ToArray();
        }
        public override Task<Stream> GetObjectAsync(string bucketName, string objectName, CancellationToken ct = default) => Task.FromResult<Stream>(new MemoryStream(Objects[(bucketName, objectName)]));
        /// <summary>
        /// The members that throw NotSupportedException are not used by the base-class paths tested
        /// here; reaching one fails the test.
        /// </summary>
        public override Task<BlobMetadata> GetObjectMetadataAsync(string bucketName, string objectName, CancellationToken ct = default) => throw new NotSupportedException();
        public override Task DeleteObjectAsync(string bucketName, string objectName, CancellationToken ct = default)
            => Objects.Remove((bucketName, objectName)) ? Task.CompletedTask : throw new KeyNotFoundException();
        public override Task DeleteObjectsAsync(string bucketName, IEnumerable<string> objectNames, CancellationToken ct = default) => Task.CompletedTask;
        public override Task<bool> ObjectExistsAsync(string bucketName, string objectName, CancellationToken ct = default) => Task.FromResult(Objects.ContainsKey((bucketName, objectName)));
        public override Task<IEnumerable<BlobInfo>> ListObjectsAsync(string bucketName, string prefix = null!, bool recursive = false, CancellationToken ct = default) => throw new NotSupportedException();
        public override Task CopyObjectAsync(string sourceBucket, string sourceObject, string destBucket, string destObject, CancellationToken ct = default)
        {
            // Stores the same array under the destination key; nothing here writes into stored
            // arrays.
            Objects[(destBucket, destObject)] = Objects[(sourceBucket, sourceObject)];
            return Task.CompletedTask;
        }
        public override Task<string> GetPresignedUrlAsync(string bucketName, string objectName, TimeSpan expiresIn, PresignedUrlType urlType = PresignedUrlType.Get, CancellationToken ct = default) => throw new NotSupportedException();
    }
}
