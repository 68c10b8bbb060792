namespace ValraVan.Configuration.Abstractions;

/// <summary>
/// Reads and writes secrets by path (Vault, the local encrypted store, ...). Values are
/// serialized by the provider; a missing path reads as null.
/// </summary>
public interface ISecretProvider
{
    Task<T?> GetSecretAsync<T>(string path, CancellationToken cancellationToken = default) where T : class;

    Task SetSecretAsync<T>(string path, T value, CancellationToken cancellationToken = default) where T : class;

    /// <summary>Returns whether the secret is gone afterwards (or was there to remove).</summary>
    Task<bool> DeleteSecretAsync(string path, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default);
}
