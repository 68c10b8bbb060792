using ValraVan.Configuration.Abstractions;

namespace ValraVan.Plugin.Host.Sandbox;

/// <summary>
/// <see cref="IConfigurationStore"/> decorator that prefixes every plugin-facing key with
/// <c>plugin:config:{ownedPluginKey}:</c> before forwarding to the host's real (typically
/// tenant-scoped) configuration store. Plugins see bare keys; on-disk records show their
/// namespaced form — so two plugins that both use the same internal key name cannot collide,
/// and <see cref="GetAllAsync"/> / <see cref="ListKeysAsync"/> results are naturally confined
/// to the plugin's own records.
/// </summary>
/// <remarks>
/// <para>
/// <b>Rewrite rule:</b> a plugin key that already starts with <c>plugin:config:{ownedPluginKey}:</c>
/// is treated as a host-aware caller writing its own key explicitly; every other key is
/// prefixed verbatim on the way out and stripped on the way back in. Keys that target a
/// <b>different</b> plugin's namespace are rejected with
/// <see cref="PluginNamespaceViolationException"/> before touching the store.
/// </para>
/// </remarks>
public sealed class NamespacedConfigurationStore : IConfigurationStore
{
    private const string PluginPrefix = "plugin:config:";

    private readonly IConfigurationStore _inner;
    private readonly string _ownedPluginKey;
    private readonly string _ownedPrefix;

    public NamespacedConfigurationStore(IConfigurationStore inner, string ownedPluginKey)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownedPluginKey);
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _ownedPluginKey = ownedPluginKey;
        // For plugin key "acme" the prefix is "plugin:config:acme:", so bare key "token" is stored
        // as "plugin:config:acme:token".
        _ownedPrefix = PluginPrefix + ownedPluginKey + ":";
    }

    public Task<T?> GetAsync<T>(string key, T? defaultValue = default, CancellationToken cancellationToken = default)
        => _inner.GetAsync(Rewrite(key, "GetAsync"), defaultValue, cancellationToken);

    public Task SetAsync<T>(string key, T value, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
        => _inner.SetAsync(Rewrite(key, "SetAsync"), value, expiry, cancellationToken);

    public Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
        => _inner.DeleteAsync(Rewrite(key, "DeleteAsync"), cancellationToken);

    public Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
        => _inner.ExistsAsync(Rewrite(key, "ExistsAsync"), cancellationToken);

    public async Task<IReadOnlyList<string>> ListKeysAsync(string prefix, CancellationToken cancellationToken = default)
    {
        // Plugin asked for "" / missing prefix → scope to owned namespace.
        var innerPrefix = Rewrite(prefix, "ListKeysAsync", forListing: true);
        var raw = await _inner.ListKeysAsync(innerPrefix, cancellationToken);
        // Defensive filter: only keys this plugin owns get surfaced; strip the prefix
        // so the plugin sees the bare keys it wrote.
        return raw
            .Where(k => k.StartsWith(_ownedPrefix, StringComparison.Ordinal))
            .Select(k => k[_ownedPrefix.Length..])
            .ToList();
    }

    public async Task<IReadOnlyDictionary<string, string?>> GetAllAsync(string prefix, CancellationToken cancellationToken = default)
    {
        var innerPrefix = Rewrite(prefix, "GetAllAsync", forListing: true);
        var raw = await _inner.GetAllAsync(innerPrefix, cancellationToken);
        // Keys are compared ordinally after stripping, unlike the case-insensitive handling
        // elsewhere in the host.
        return raw
            .Where(kv => kv.Key.StartsWith(_ownedPrefix, StringComparison.Ordinal))
            .ToDictionary(
                kv => kv.Key[_ownedPrefix.Length..],
                kv => kv.Value,
                StringComparer.Ordinal);
    }

    public Task SetManyAsync(
        IReadOnlyDictionary<string, string?> values,
        TimeSpan? expiry = null,
        CancellationToken cancellationToken = default)
    {
        var namespaced = new Dictionary<string, string?>(values.Count, StringComparer.Ordinal);
        // Every key is rewritten before anything is written, so one foreign key throws and the
        // batch never reaches the store.
        foreach (var (key, value) in values)
        {
            namespaced[Rewrite(key, "SetManyAsync")] = value;
        }
        return _inner.SetManyAsync(namespaced, expiry, cancellationToken);
    }

    public IDisposable Subscribe(string? keyPattern, Action<ConfigurationChangeEvent> onChange)
        => _inner.Subscribe(Rewrite(keyPattern, "Subscribe", forListing: true), onChange);

    /// <summary>
    /// Resolve a plugin-facing key into the namespace it actually writes to. A null/empty
    /// prefix for a listing operation is promoted to the owned prefix so list/get-all always
    /// confine themselves to the plugin's own namespace. An explicit foreign prefix (e.g.
    /// <c>plugin:config:other.plugin:</c>) throws <see cref="PluginNamespaceViolationException"/>.
    /// </summary>
    private string Rewrite(string? key, string operation, bool forListing = false)
    {
        if (string.IsNullOrEmpty(key))
        {
            if (forListing)
            {
                // "list everything I can see" is scoped to this plugin's own namespace.
                return _ownedPrefix;
            }

            throw new ArgumentException("Key must not be empty.", nameof(key));
        }

        // Plain plugin-facing key → safe to prefix.
        if (!key.StartsWith(PluginPrefix, StringComparison.Ordinal))
        {
            return _ownedPrefix + key;
        }

        // Already carries a plugin-config prefix — permit it ONLY when it belongs to us.
        if (key.StartsWith(_ownedPrefix, StringComparison.Ordinal))
        {
            return key;
        }

        // Listing path allows the owned prefix without its trailing colon
        // (e.g. "plugin:config:{ownedPluginKey}").
        if (forListing && key.Equals(_ownedPrefix.TrimEnd(':'), StringComparison.Ordinal))
        {
            return key;
        }

        // Everything else is a cross-plugin probe or a mis-shaped explicit prefix.
        var foreign = ExtractPluginKey(key);
        // Thrown before the inner store is touched, so a cross-plugin attempt causes no read or
        // write.
        throw new PluginNamespaceViolationException(_ownedPluginKey, foreign, operation);
    }

    /// <summary>
    /// Pull the plugin segment out of <c>plugin:config:{id}:...</c> for violation messages.
    /// Returns the raw tail when there's no separator so the exception still names the
    /// attempted target.
    /// </summary>
    private static string ExtractPluginKey(string fullKey)
    {
        var tail = fullKey[PluginPrefix.Length..];
        var separator = tail.IndexOf(':');
        // For "plugin:config:other:key" this gives "other"; with no colon, or one right at the
        // start of the tail, the whole tail is reported.
        return separator <= 0 ? tail : tail[..separator];
    }
}
