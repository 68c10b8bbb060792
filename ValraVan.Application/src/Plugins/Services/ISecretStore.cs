namespace ValraVan.Application.Plugins.Services;

/// <summary>
/// Read and write secret values at given paths.
/// </summary>
public interface ISecretStore
{
    /// <summary>Read a secret value at the given path. Returns null if not found.</summary>
    Task<string?> ReadAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>Write a secret value at the given path (creates or overwrites).</summary>
    Task WriteAsync(string path, string value, CancellationToken cancellationToken = default);

    /// <summary>Delete the entry at the given path if it exists.</summary>
    Task DeleteAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>True if a value exists at the given path.</summary>
    Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default);

    /// <summary>
    /// Evict cached value for <paramref name="path"/> so the next read fetches from the
    /// authoritative source.
    /// </summary>
    void InvalidateCache(string path);
}
