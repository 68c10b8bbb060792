/*
 * Init-only record describing one stored object or directory entry by name, size, timestamp and
 * ETag.
 */
namespace ValraVan.Storage.Abstractions;

public record BlobInfo
{
    public string ObjectName { get; init; } = string.Empty;
    public long Size { get; init; }
    public DateTime? LastModified { get; init; }
    public string? ETag { get; init; }
    public bool IsDirectory { get; init; }
}
