using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.Configuration.Abstractions;


namespace ValraVan.Secrets.Local;


/// <summary>
/// The writable half — what consumers are supposed to inject. Backed by the same store the
/// resolver reads from, so a write is immediately visible to reads.
///
/// The payload is whatever JSON the caller serialised.
/// </summary>
public sealed class LocalSecretProvider : ISecretProvider, ISecretPathRewriter
{
    private readonly LocalSecretStore _store;


    public LocalSecretProvider(LocalSecretStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }


    /// <summary>
    /// A missing path returns null rather than throwing. A value stored as JSON null also comes
    /// back as null, so null alone cannot tell the two cases apart.
    /// </summary>
    public async Task<T?> GetSecretAsync<T>(string path, CancellationToken cancellationToken = default) where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var map = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);

        return map.TryGetValue(path, out var json)
            ? LocalSecretStore.Decode<T>(json)
            : null;
    }


    public async Task SetSecretAsync<T>(string path, T value, CancellationToken cancellationToken = default) where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(value);

        // The value is stored as its JSON serialisation. Every set re-encrypts and rewrites the
        // whole store file.
        await _store.MutateAsync(map => map[path] = LocalSecretStore.Encode(value), cancellationToken)
                    .ConfigureAwait(false);
    }


    public async Task<bool> DeleteSecretAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Returns whether the path existed. The file is rewritten even when nothing was removed.
        return await _store.MutateAsync(map => map.Remove(path), cancellationToken).ConfigureAwait(false);
    }


    public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var map = await _store.ReadAsync(cancellationToken).ConfigureAwait(false);
        return map.ContainsKey(path);
    }


    public Task<SecretRewriteResult> RewritePrefixAsync(string oldPrefix, string newPrefix, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(oldPrefix);
        ArgumentException.ThrowIfNullOrWhiteSpace(newPrefix);

        // No-op rather than mutate-into-identity: MutateAsync re-encrypts and rewrites the file even
        // when nothing changed.
        if (string.Equals(oldPrefix, newPrefix, StringComparison.Ordinal))
            return Task.FromResult(new SecretRewriteResult(0, Array.Empty<string>()));

        return _store.MutateAsync(map =>
        {
            // ToList takes a snapshot of the keys first, because the loop adds and removes entries
            // and enumerating live Keys during that would throw.
            var matching = map.Keys.Where(k => k.StartsWith(oldPrefix, StringComparison.Ordinal)).ToList();

            var rewritten = 0;
            var conflicting = new List<string>();
            foreach (var old in matching)
            {
                // Example: with oldPrefix "a/" and newPrefix "b/", the path "a/x/y" becomes
                // "b/x/y".
                var updated = string.Concat(newPrefix.AsSpan(), old.AsSpan(oldPrefix.Length));
                if (map.ContainsKey(updated))
                {
                    // Copying across would clobber an unrelated live secret that just happens to
                    // share the target path; leaving it under the old prefix is the only safe option.
                    conflicting.Add(old);
                    continue;
                }
                // The stored JSON moves unchanged; only its path changes.
                map[updated] = map[old];
                map.Remove(old);
                rewritten++;
            }
            // The whole rename is a single file rewrite. Paths in the conflicting list keep their
            // old names, so the caller can see which ones need manual handling.
            return new SecretRewriteResult(rewritten, conflicting);
        }, cancellationToken);
    }
}
