namespace ValraVan.Storage.FileSystem;

/// <summary>
/// Settings of <see cref="FileSystemBlobStore"/>, bound from <c>Blobs:FileSystem</c>.
/// </summary>
public sealed class FileSystemBlobOptions
{
    /// <summary>Folder holding the buckets; required.</summary>
    public string RootPath { get; set; } = "";

    /// <summary>
    /// Origin browsers reach this host on; presigned URLs point at its <c>/blobs</c> routes.
    /// Without it no presigned URL can be made.
    /// </summary>
    public string? PublicBaseUrl { get; set; }

    /// <summary>File of the URL signing key; blank means <c>.blobkey</c> under <see cref="RootPath"/>.</summary>
    public string? SigningKeyPath { get; set; }

    /// <summary>Lifetime of a presigned URL when the caller asks for none (zero or negative).</summary>
    public TimeSpan DefaultUrlLifetime { get; set; } = TimeSpan.FromHours(1);
}
