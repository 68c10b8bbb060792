namespace ValraVan.Storage.FileSystem;

/// <summary>
/// Maps bucket and object names to paths under the store's root. A bucket is a folder of the
/// root, and an object's '/'-separated name is its path inside that folder.
/// </summary>
internal static class BlobPath
{
    public static string BucketRoot(string root, string bucket) =>
        Path.GetFullPath(Path.Combine(root, bucket));

    /// <summary>
    /// The file of <paramref name="objectName"/>; a name that would land outside the bucket's
    /// folder throws <see cref="ValraVan.Storage.Abstractions.BlobStorageException"/>.
    /// </summary>
    public static string Resolve(string root, string bucket, string objectName)
    {
        var bucketRoot = BucketRoot(root, bucket);
        var path = Path.GetFullPath(Path.Combine(bucketRoot, objectName.Replace('/', Path.DirectorySeparatorChar)));

        if (!path.StartsWith(bucketRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ValraVan.Storage.Abstractions.BlobStorageException(
                $"The object name '{objectName}' leaves its bucket.", bucket, objectName);
        }

        return path;
    }

    /// <summary>The object name of a file under <paramref name="bucketRoot"/>, with '/' separators.</summary>
    public static string ObjectNameOf(string bucketRoot, string path) =>
        Path.GetRelativePath(bucketRoot, path).Replace(Path.DirectorySeparatorChar, '/');
}
