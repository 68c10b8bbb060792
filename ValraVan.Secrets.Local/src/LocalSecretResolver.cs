using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Configuration.Abstractions;


namespace ValraVan.Secrets.Local;


/// <summary>
/// The bootstrap-capable half: satisfies <see cref="ISecretResolver"/> so configuration can be
/// read before a DI container exists.
/// </summary>
public sealed class LocalSecretResolver : ISecretResolver
{
    private readonly LocalSecretStore _store;


    public LocalSecretResolver(LocalSecretStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }


    /// <summary>
    /// Unlike the provider, a missing path throws instead of returning null, because configuration
    /// needs a value.
    /// </summary>
    public async Task<string> ResolveAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var map = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);

        if (!map.TryGetValue(path, out var json))
            throw new KeyNotFoundException($"Secret '{path}' not found in the local secret store.");

        // Only a stored JSON string yields a value. A stored JSON null decodes to null and ends up
        // at the exception below.
        return LocalSecretStore.Decode<string>(json)
            ?? throw new InvalidOperationException($"Secret '{path}' is not a string value and cannot be resolved as one.");
    }


    // No per-secret cache exists here — the whole map is cached and replaced wholesale on write —
    // so there is nothing finer to invalidate.
    public void InvalidateKey(string path) => InvalidateAll();


    /// <summary>
    /// Clears the store's shared cache, so the provider and every other user of the store re-read
    /// the file as well.
    /// </summary>
    public void InvalidateAll() => _store.Invalidate();
}
