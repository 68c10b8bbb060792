/*
 * Init-only record of one object's name, size, content type, ETag, timestamp and a
 * string-to-string metadata map.
 */
namespace ValraVan.Storage.Abstractions;

public record BlobMetadata
{
    public string ObjectName { get; init; } = string.Empty;
    public long Size { get; init; }
    public string? ContentType { get; init; }
    public string? ETag { get; init; }
    public DateTime? LastModified { get; init; }
    /// <summary>
    /// Starts as an empty dictionary rather than null.
    /// </summary>
    public IDictionary<string, string> Metadata { get; init; } = new Dictionary<string, string>();
}
