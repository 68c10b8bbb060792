/*
 * Each test starts its own local S3 server with StandInServer.StartAsync and builds a fresh
 * service provider from an in-memory GFS3 configuration, so no state is shared between tests. The
 * first test walks one object through upload, read, presign, copy, list and delete; the second
 * stops the server before use to show that an unreachable store surfaces as an error.
 */
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.StandIns;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.GFS3.Extensions;

namespace ValraVan.Tests.Storage.GFS3;

/// <summary>
/// The GFS3 blob driver composed as the host composes it (<c>UseGFS3</c> over the <c>GFS3</c>
/// section) against the S3 stand-in: an object is uploaded and read back, directly and through a
/// presigned URL, listed, copied and deleted.
/// </summary>
public class GFS3BlobStoreTests
{
    [Fact]
    public async Task An_uploaded_object_reads_back_lists_copies_and_deletes()
    {
        // StartAsync returns the running server and its base URL; the server is disposed when the
        // test ends.
        var (standIns, baseUrl) = await StandInServer.StartAsync();
        await using var _ = standIns;
        await using var provider = Compose(baseUrl);
        var store = provider.GetRequiredService<IBlobStore>();

        await store.CreateBucketAsync("media");
        var bytes = Encoding.UTF8.GetBytes("hello blob");
        // The length is given as bytes.Length, so "hello blob" is stored as 10 bytes, matching the
        // size checked below.
        await store.PutObjectAsync("media", "t1/notes/a.txt", new MemoryStream(bytes), bytes.Length, "text/plain");

        using (var read = new StreamReader(await store.GetObjectAsync("media", "t1/notes/a.txt")))
            Assert.Equal("hello blob", await read.ReadToEndAsync());
        var metadata = await store.GetObjectMetadataAsync("media", "t1/notes/a.txt");
        Assert.Equal((10L, "text/plain"), (metadata.Size, metadata.ContentType));

        // The presigned URL is fetched by a plain HttpClient with no credentials, so any access
        // rights must travel in the URL itself.
        var url = await store.GetPresignedUrlAsync("media", "t1/notes/a.txt", TimeSpan.FromMinutes(5));
        using (var http = new HttpClient())
            Assert.Equal("hello blob", await http.GetStringAsync(url));

        await store.CopyObjectAsync("media", "t1/notes/a.txt", "media", "t1/b.txt");
        // A non-recursive listing under "t1/" shows the direct object b.txt and the prefix
        // "t1/notes/" instead of a.txt; Order() makes the comparison independent of listing order.
        Assert.Equal(["t1/b.txt", "t1/notes/"], (await store.ListObjectsAsync("media", "t1/")).Select(b => b.ObjectName).Order());
        // A recursive listing counts both objects: the original a.txt and the copy b.txt.
        Assert.Equal(2, (await store.ListObjectsAsync("media", "t1/", recursive: true)).Count());

        await store.DeleteObjectsAsync("media", ["t1/notes/a.txt", "t1/b.txt"]);
        Assert.False(await store.ObjectExistsAsync("media", "t1/b.txt"));
        // After both deletions a recursive listing with no prefix finds nothing left in the
        // bucket.
        Assert.Empty(await store.ListObjectsAsync("media", recursive: true));
    }

    [Fact]
    public async Task An_existence_check_against_a_store_that_cannot_be_reached_fails_instead_of_reporting_absent()
    {
        var (standIns, baseUrl) = await StandInServer.StartAsync();
        // The server is shut down before the provider is built, so every request to the endpoint
        // fails.
        await standIns.DisposeAsync();
        await using var provider = Compose(baseUrl);

        // The existence check must throw BlobStorageException rather than return false, so a
        // connection failure is never read as a missing object.
        await Assert.ThrowsAsync<BlobStorageException>(() => provider.GetRequiredService<IBlobStore>().ObjectExistsAsync("media", "t1/a.txt"));
    }

    /// <summary>The GFS3 driver over the stand-in at <paramref name="baseUrl"/>, as the host composes it.</summary>
    private static ServiceProvider Compose(string baseUrl)
    {
        // The endpoint is the server's base URL plus "/s3", and SSL is off because the local
        // server speaks plain HTTP.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["GFS3:Endpoint"] = baseUrl + "/s3", ["GFS3:UseSSL"] = "false",
            ["GFS3:AccessKey"] = "i19b", ["GFS3:SecretKey"] = "i19b-secret",
        }).Build();
        var services = new ServiceCollection();
        // UseGFS3 reads the "GFS3" section and registers the IBlobStore resolved by the tests.
        new StorageBuilder(services, configuration).UseGFS3(configuration, "GFS3");
        return services.BuildServiceProvider();
    }
}
