// Stand-in for an S3-compatible object store (path-style REST) as 077 (GFS3BlobStore, AWSSDK.S3)
// calls it. Not the real server: buckets and objects live in memory; signatures are not checked
// (a presigned URL is served like any other request). Calls:
// - GET / (ListBuckets); PUT|DELETE /{bucket}; GET /{bucket}?list-type=2 (prefix, delimiter);
//   POST /{bucket}?delete (DeleteObjects)
// - PUT /{bucket}/{key} (PutObject; with x-amz-copy-source: CopyObject); GET|HEAD|DELETE /{bucket}/{key}
// Bodies sent aws-chunked (x-amz-content-sha256: STREAMING-…) are unframed.
// Settings: Blobs:Driver=gfs3, GFS3:Endpoint=http://127.0.0.1:{port}/s3, GFS3:UseSSL=false,
// GFS3:AccessKey / GFS3:SecretKey (any).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace ValraVan.StandIns;

/// <summary>
/// Handles each S3 call with one minimal-API route over a buckets dictionary that all routes share
/// for the life of the app, replying in S3-style XML through Xml and Error.
/// </summary>
public static class S3StandIn
{
    private static readonly XNamespace Ns = "http://s3.amazonaws.com/doc/2006-03-01/";

    private sealed record StoredObject(byte[] Data, string ContentType, string ETag, DateTime Modified, Dictionary<string, string> Metadata);

    private sealed record Bucket(DateTime Created, ConcurrentDictionary<string, StoredObject> Objects);

    public static void MapS3(this WebApplication app)
    {
        var buckets = new ConcurrentDictionary<string, Bucket>(StringComparer.Ordinal);
        var s3 = app.MapGroup("/s3");

        s3.MapGet("/", () => Xml(new XElement(Ns + "ListAllMyBucketsResult",
            new XElement(Ns + "Owner", new XElement(Ns + "ID", "stand-in")),
            new XElement(Ns + "Buckets", buckets.OrderBy(b => b.Key).Select(b => new XElement(Ns + "Bucket",
                new XElement(Ns + "Name", b.Key), new XElement(Ns + "CreationDate", Iso(b.Value.Created))))))));

        s3.MapPut("/{bucket}", (string bucket) =>
            buckets.TryAdd(bucket, new Bucket(DateTime.UtcNow, new(StringComparer.Ordinal)))
                ? Results.Ok()
                : Error(409, "BucketAlreadyOwnedByYou", bucket));

        s3.MapDelete("/{bucket}", (string bucket) =>
            !buckets.TryGetValue(bucket, out var b) ? Error(404, "NoSuchBucket", bucket)
            : !b.Objects.IsEmpty ? Error(409, "BucketNotEmpty", bucket)
            : buckets.TryRemove(bucket, out _) ? Results.NoContent() : Error(404, "NoSuchBucket", bucket));

        // Only prefix and delimiter are read: max-keys, continuation-token and start-after are
        // ignored and IsTruncated is always false, where S3 pages at 1000 keys.
        s3.MapGet("/{bucket}", (string bucket, string? prefix, string? delimiter) =>
        {
            if (!buckets.TryGetValue(bucket, out var b)) return Error(404, "NoSuchBucket", bucket);
            var matching = b.Objects.Where(o => o.Key.StartsWith(prefix ?? "", StringComparison.Ordinal)).OrderBy(o => o.Key, StringComparer.Ordinal).ToList();
            // With a delimiter, keys with it past the prefix roll up into their common prefix.
            string? Common(string key) =>
                string.IsNullOrEmpty(delimiter) || key.IndexOf(delimiter, (prefix ?? "").Length, StringComparison.Ordinal) is var at && at < 0
                    ? null
                    : key[..(at + delimiter.Length)];
            var contents = matching.Where(o => Common(o.Key) is null).Select(o => new XElement(Ns + "Contents",
                new XElement(Ns + "Key", o.Key), new XElement(Ns + "LastModified", Iso(o.Value.Modified)),
                new XElement(Ns + "ETag", o.Value.ETag), new XElement(Ns + "Size", o.Value.Data.Length),
                new XElement(Ns + "StorageClass", "STANDARD")));
            var prefixes = matching.Select(o => Common(o.Key)).OfType<string>().Distinct()
                .Select(p => new XElement(Ns + "CommonPrefixes", new XElement(Ns + "Prefix", p)));
            return Xml(new XElement(Ns + "ListBucketResult",
                new XElement(Ns + "Name", bucket), new XElement(Ns + "Prefix", prefix ?? ""),
                new XElement(Ns + "KeyCount", matching.Count), new XElement(Ns + "MaxKeys", 1000),
                new XElement(Ns + "IsTruncated", "false"), contents, prefixes));
        });

        s3.MapPost("/{bucket}", async (string bucket, HttpRequest request) =>
        {
            if (!request.Query.ContainsKey("delete")) return Error(400, "InvalidRequest", bucket);
            if (!buckets.TryGetValue(bucket, out var b)) return Error(404, "NoSuchBucket", bucket);
            var body = XDocument.Parse(Encoding.UTF8.GetString(await ReadBodyAsync(request)));
            var keys = body.Descendants().Where(e => e.Name.LocalName == "Key").Select(e => e.Value).ToList();
            foreach (var key in keys) b.Objects.TryRemove(key, out _);
            // The Quiet flag is not read, so every key is listed as deleted even where S3 would
            // list only errors.
            return Xml(new XElement(Ns + "DeleteResult", keys.Select(k => new XElement(Ns + "Deleted", new XElement(Ns + "Key", k)))));
        });

        s3.MapPut("/{bucket}/{**key}", async (string bucket, string key, HttpRequest request) =>
        {
            if (!buckets.TryGetValue(bucket, out var b)) return Error(404, "NoSuchBucket", bucket);
            var copySource = request.Headers["x-amz-copy-source"].ToString();
            StoredObject stored;
            if (copySource.Length > 0)
            {
                var source = Uri.UnescapeDataString(copySource).TrimStart('/').Split('/', 2);
                if (!buckets.TryGetValue(source[0], out var from) || !from.Objects.TryGetValue(source[1], out var original))
                    return Error(404, "NoSuchKey", copySource);
                // x-amz-metadata-directive is not read, so a copy always keeps the source's
                // metadata and content type, unlike S3 with REPLACE.
                stored = original with { Modified = DateTime.UtcNow };
                b.Objects[key] = stored;
                return Xml(new XElement(Ns + "CopyObjectResult",
                    new XElement(Ns + "ETag", stored.ETag), new XElement(Ns + "LastModified", Iso(stored.Modified))));
            }

            var data = await ReadBodyAsync(request);
            var metadata = request.Headers.Where(h => h.Key.StartsWith("x-amz-meta-", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(h => h.Key["x-amz-meta-".Length..].ToLowerInvariant(), h => h.Value.ToString());
            stored = new StoredObject(data, request.ContentType ?? "binary/octet-stream",
                $"\"{Convert.ToHexStringLower(MD5.HashData(data))}\"", DateTime.UtcNow, metadata);
            b.Objects[key] = stored;
            request.HttpContext.Response.Headers.ETag = stored.ETag;
            return Results.Ok();
        });

        // A Range header is not read, so the whole object comes back with 200, where S3 returns
        // the requested bytes with 206.
        s3.MapMethods("/{bucket}/{**key}", ["GET", "HEAD"], (string bucket, string key, HttpContext http) =>
        {
            if (!buckets.TryGetValue(bucket, out var b)) return Error(404, "NoSuchBucket", bucket);
            if (!b.Objects.TryGetValue(key, out var stored)) return Error(404, "NoSuchKey", key);
            http.Response.Headers.ETag = stored.ETag;
            http.Response.Headers.LastModified = stored.Modified.ToString("R");
            foreach (var (name, value) in stored.Metadata) http.Response.Headers["x-amz-meta-" + name] = value;
            return Results.Bytes(stored.Data, stored.ContentType);
        });

        s3.MapDelete("/{bucket}/{**key}", (string bucket, string key) =>
        {
            if (!buckets.TryGetValue(bucket, out var b)) return Error(404, "NoSuchBucket", bucket);
            b.Objects.TryRemove(key, out _);
            return Results.NoContent();
        });
    }

    /// <summary>The request body; an aws-chunked body (hex size[;ext] CRLF data CRLF … 0 CRLF trailers) is unframed.</summary>
    private static async Task<byte[]> ReadBodyAsync(HttpRequest request)
    {
        using var buffer = new MemoryStream();
        await request.Body.CopyToAsync(buffer);
        var raw = buffer.ToArray();
        if (!request.Headers["x-amz-content-sha256"].ToString().StartsWith("STREAMING-", StringComparison.Ordinal)) return raw;

        var data = new MemoryStream();
        for (var at = 0; ;)
        {
            var lineEnd = Array.IndexOf(raw, (byte)'\n', at);
            var size = Convert.ToInt32(Encoding.ASCII.GetString(raw, at, lineEnd - at).Split(';')[0].Trim(), 16);
            if (size == 0) return data.ToArray();
            data.Write(raw, lineEnd + 1, size);
            at = lineEnd + 1 + size + 2;
        }
    }

    private static string Iso(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    private static IResult Xml(XElement root) =>
        Results.Text(new XDocument(new XDeclaration("1.0", "UTF-8", null), root).ToString(), "application/xml");

    private static IResult Error(int status, string code, string resource) =>
        Results.Text(new XElement("Error", new XElement("Code", code), new XElement("Message", code),
            new XElement("Resource", resource)).ToString(), "application/xml", statusCode: status);
}
