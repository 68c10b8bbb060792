/*
 * Tests the file-system blob store under a fresh temporary root, which is deleted on Dispose;
 * xUnit builds a new instance for each test. It covers writing and reading objects with their
 * content type and metadata, one-level listing, and deleting a bucket after its nested objects are
 * gone. It also covers presigned URLs, whose signatures the store's signer checks against verb,
 * bucket, object and expiry. A second store on the same root accepts the first store's links.
 */
using Microsoft.Extensions.Options;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.FileSystem;

namespace ValraVan.Tests.Storage.FileSystem;

public sealed class FileSystemBlobStoreTests : IDisposable
{
    /// <summary>
    /// A GUID in the directory name keeps tests that run in parallel from sharing files.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vv-blobs-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Defaults to a loopback base URL so that presigning works; passing null gives a store with no
    /// public base URL.
    /// </summary>
    private FileSystemBlobStore Store(string? publicBaseUrl = "http://127.0.0.1:5263/") =>
        new(Options.Create(new FileSystemBlobOptions { RootPath = _root, PublicBaseUrl = publicBaseUrl }));

    [Fact]
    public async Task Put_then_read_back_keeps_bytes_content_type_metadata_and_lists_one_level()
    {
        var store = Store();
        await store.CreateBucketAsync("docs");
        // The size is passed explicitly as 5, the byte count of "hello", and comes back as
        // meta.Size.
        await store.PutObjectAsync("docs", "a/b/c.txt", new MemoryStream("hello"u8.ToArray()), 5, "text/plain",
            new Dictionary<string, string> { ["k"] = "v" });
        await store.PutObjectAsync("docs", "top.txt", new MemoryStream("x"u8.ToArray()), 1);

        using (var reader = new StreamReader(await store.GetObjectAsync("docs", "a/b/c.txt")))
        {
            Assert.Equal("hello", await reader.ReadToEndAsync());
        }

        var meta = await store.GetObjectMetadataAsync("docs", "a/b/c.txt");
        Assert.Equal(("text/plain", 5L, "v"), (meta.ContentType, meta.Size, meta.Metadata["k"]));
        Assert.Equal(66, meta.ETag!.Length);

        // Listing the bucket root returns the nested object's first path segment as a directory
        // entry "a/", next to the top-level file, not c.txt itself.
        var top = (await store.ListObjectsAsync("docs")).Select(i => (i.ObjectName, i.IsDirectory));
        Assert.Equal(new[] { ("a/", true), ("top.txt", false) }, top);
        Assert.Equal(new[] { "docs" }, await store.ListBucketsAsync());

        await store.DeleteObjectAsync("docs", "a/b/c.txt");
        Assert.False(await store.ObjectExistsAsync("docs", "a/b/c.txt"));
        // Asking for the metadata of a deleted object raises BlobStorageException rather than
        // returning null.
        await Assert.ThrowsAsync<BlobStorageException>(() => store.GetObjectMetadataAsync("docs", "a/b/c.txt"));
    }

    [Fact]
    public async Task A_bucket_emptied_of_nested_objects_can_be_deleted()
    {
        var store = Store();
        await store.CreateBucketAsync("docs");
        await store.PutObjectAsync("docs", "a/b/c.txt", new MemoryStream("x"u8.ToArray()), 1);
        await store.DeleteObjectAsync("docs", "a/b/c.txt");

        // The delete above removed only the object, so this step checks that whatever directories
        // the nested key created do not stop the bucket from being removed.
        await store.DeleteBucketAsync("docs");

        Assert.False(await store.BucketExistsAsync("docs"));
    }

    [Fact]
    public async Task Presigned_url_verifies_for_its_own_verb_object_and_lifetime_only()
    {
        var store = Store();
        // The space in the object name is percent-encoded in the URL path. IsValid below is given
        // the raw name, so the signature checks against the unencoded name.
        var url = new Uri(await store.GetPresignedUrlAsync("docs", "a b/c.txt", TimeSpan.FromMinutes(5), PresignedUrlType.Download));
        Assert.Equal("/blobs/docs/a%20b/c.txt", url.AbsolutePath);

        var query = System.Web.HttpUtility.ParseQueryString(url.Query);
        var (op, exp, sig) = (query["op"], query["exp"], query["sig"]);
        var now = DateTimeOffset.UtcNow;

        // A Download URL carries an op value that VerbOf maps to Get, and IsValid accepts Get for
        // it.
        Assert.Equal(PresignedUrlType.Get, BlobUrlSignature.VerbOf(op));
        Assert.True(store.Signer.IsValid("docs", "a b/c.txt", PresignedUrlType.Get, exp, sig, now));
        // Expired, wrong verb, another object or bucket, tampered expiry or signature, missing parts.
        Assert.False(store.Signer.IsValid("docs", "a b/c.txt", PresignedUrlType.Get, exp, sig, now.AddMinutes(6)));
        Assert.False(store.Signer.IsValid("docs", "a b/c.txt", PresignedUrlType.Upload, exp, sig, now));
        Assert.False(store.Signer.IsValid("docs", "a b/d.txt", PresignedUrlType.Get, exp, sig, now));
        Assert.False(store.Signer.IsValid("other", "a b/c.txt", PresignedUrlType.Get, exp, sig, now));
        // Pushing the expiry an hour later invalidates the signature, so exp is covered by it and
        // cannot be extended by editing the query.
        Assert.False(store.Signer.IsValid("docs", "a b/c.txt", PresignedUrlType.Get, (long.Parse(exp!) + 3600).ToString(), sig, now));
        Assert.False(store.Signer.IsValid("docs", "a b/c.txt", PresignedUrlType.Get, exp, "A" + sig![1..], now));
        Assert.False(store.Signer.IsValid("docs", "a b/c.txt", PresignedUrlType.Get, null, sig, now));

        // A zero lifetime still yields a URL; only its op value is checked here, and it maps to
        // Put.
        var upload = new Uri(await store.GetPresignedUrlAsync("docs", "x.bin", TimeSpan.Zero, PresignedUrlType.Upload));
        Assert.Equal(PresignedUrlType.Put, BlobUrlSignature.VerbOf(System.Web.HttpUtility.ParseQueryString(upload.Query)["op"]));
        Assert.Null(BlobUrlSignature.VerbOf(null));
        Assert.Null(BlobUrlSignature.VerbOf("delete"));

        // A second store on the same root reuses the key file, so links survive a restart.
        Assert.True(Store().Signer.IsValid("docs", "a b/c.txt", PresignedUrlType.Get, exp, sig, now));
    }

    [Fact]
    public async Task Presigning_without_a_public_base_url_fails()
    {
        // Without a base URL the store cannot form an absolute link, and it reports this with
        // BlobStorageException.
        await Assert.ThrowsAsync<BlobStorageException>(() =>
            Store(publicBaseUrl: null).GetPresignedUrlAsync("docs", "a.txt", TimeSpan.FromMinutes(1)));
    }
}
