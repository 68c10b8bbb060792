using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Application.Plugins.Services;
using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace ValraVan.Infrastructure.Secrets;

/// <summary>
/// The Vault-backed <see cref="ValraVan.Configuration.Abstractions.IConfigurationStore"/> —
/// the plugin settings backend. Settings live as <b>one JSON-bag secret per plugin-scope path</b>,
/// read and written through <see cref="ISecretStore"/>.
///
/// <para><b>Storage layout</b> (per workspace container):</para>
/// <code>
/// tenants/{tenant}/plugins/{pluginId}/_settings/system               → {field: value, …}  (global)
/// tenants/{tenant}/plugins/{pluginId}/_settings/tenant               → {field: value, …}  (tenant)
/// tenants/{tenant}/users/{userId}/plugins/{pluginId}/_settings       → {field: value, …}  (user)
/// </code>
///
/// <para><b>Key mapping</b>: keys follow the convention
/// <c>plugin:config:{pluginId}:{scope}:{id}:{configKey}</c> (scope ∈ tenant|user, anything else
/// is system). The tenant is fixed per container (IWorkspaceTenant), so the secret path is
/// derivable from the key alone: the last segment becomes a <b>JSON field name inside the secret
/// bag</b> — <c>plugin:config:branding:tenant:generic:PrimaryColor</c> lives in the bag field
/// <c>PrimaryColor</c> of <c>…plugins/branding/_settings/tenant</c>. Any other key maps to a
/// tenant-scoped <c>tenants/{workspace}/config/{key-with-:-as-/}</c> path.</para>
///
/// <para><see cref="IConfigurationObservable"/> is a deliberate no-op.</para>
/// </summary>
public sealed class VaultConfigurationStore : IConfigurationStore
{
    /// <summary>
    /// Keys with this prefix map into per-plugin settings bags; every other key maps to a
    /// single-value host config secret.
    /// </summary>
    private const string ScopedKeyPrefix = "plugin:config:";

    // Settings bags are serialized with camelCase naming and read back case-insensitively.
    private static readonly JsonSerializerOptions s_json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    // Path segments (tenant / plugin / user ids) are interpolated into secret paths. Anything
    // outside a conservative charset is hex-encoded to keep the path well-formed.
    private static readonly Regex s_safeSegment = new("^[a-zA-Z0-9._-]+\\z", RegexOptions.Compiled);

    // Per-path write lock so the read-modify-write bag mutation cannot lose concurrent fields.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> s_pathLocks = new();

    private readonly ISecretStore _store;
    private readonly string _boundTenantId;
    private readonly ILogger<VaultConfigurationStore> _logger;

    // Per-container binding (container-per-workspace): the container's single tenant is injected,
    // never looked up per call.

    public VaultConfigurationStore(
        ISecretStore store,
        IConfiguration configuration,
        IWorkspaceTenant workspace,
        ILogger<VaultConfigurationStore>? logger = null)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _logger = logger ?? NullLogger<VaultConfigurationStore>.Instance;

        _boundTenantId = workspace.TenantId
            ?? throw new InvalidOperationException(
                "VaultConfigurationStore requires a workspace tenant (per-tenant container model).");
    }

    #region IConfigurationReader

    public async Task<T?> GetAsync<T>(string key, T? defaultValue = default, CancellationToken cancellationToken = default)
    {
        // The bag is read without taking the path lock, so a read can land between another
        // caller's bag read and its write.
        var (path, configKey) = MapKey(key);
        var bag = await ReadBagAsync(path, cancellationToken).ConfigureAwait(false);
        if (!bag.TryGetValue(configKey, out var raw))
        {
            return defaultValue;
        }

        // Fields are stored as text, so a typed read parses the text back and falls to
        // defaultValue when it cannot.
        return CoerceValue(raw, defaultValue);
    }

    #endregion

    #region IConfigurationWriter

    public async Task SetAsync<T>(string key, T? value, TimeSpan? expiry = null, CancellationToken cancellationToken = default)
    {
        var (path, configKey) = MapKey(key);
        // The locks are static and keyed by the full secret path, so they are shared by every
        // instance in the process. Entries are never removed, so there is one semaphore per
        // distinct path ever written.
        var gate = s_pathLocks.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The read, change and write of the bag all happen under the path lock. Without it,
            // two writers to different fields of one bag would each write back their own copy, and
            // one field would be lost.
            var bag = await ReadBagAsync(path, cancellationToken).ConfigureAwait(false);
            // A string is stored as-is, so "red" is kept as red, not "red" in quotes. Any other
            // value is stored as its JSON text, so 5 becomes "5" and true becomes "true".
            bag[configKey] = value is null ? null! : value is string s ? s : JsonSerializer.Serialize(value, s_json);
            await _store.WriteAsync(path, JsonSerializer.Serialize(bag, s_json), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task<bool> DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        var (path, configKey) = MapKey(key);
        var gate = s_pathLocks.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var bag = await ReadBagAsync(path, cancellationToken).ConfigureAwait(false);
            // Removing a field that is absent writes nothing and returns false.
            if (!bag.Remove(configKey))
            {
                return false;
            }

            // An emptied bag is removed outright so an all-keys DELETE fully "unsets" the
            // (virtual) layer without leaving an empty secret behind.
            if (bag.Count == 0)
            {
                await _store.DeleteAsync(path, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _store.WriteAsync(path, JsonSerializer.Serialize(bag, s_json), cancellationToken).ConfigureAwait(false);
            }

            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// This only checks the bag; it does not check that the stored text converts to any type.
    /// </summary>
    public async Task<bool> ExistsAsync(string key, CancellationToken cancellationToken = default)
    {
        var (path, configKey) = MapKey(key);
        var bag = await ReadBagAsync(path, cancellationToken).ConfigureAwait(false);
        return bag.ContainsKey(configKey);
    }

    public async Task<IReadOnlyList<string>> ListKeysAsync(string prefix, CancellationToken cancellationToken = default)
    {
        var keys = new List<string>();
        foreach (var (path, keyPrefix) in ResolvePathsForListPrefix(prefix))
        {
            var bag = await ReadBagAsync(path, cancellationToken).ConfigureAwait(false);
            foreach (var configKey in bag.Keys)
            {
                var logical = keyPrefix + configKey;
                // The bag may hold fields outside the requested prefix, because the key prefix for
                // a bag can be broader than the caller's prefix. This exact filter drops those
                // fields.
                if (logical.StartsWith(prefix, StringComparison.Ordinal))
                {
                    keys.Add(logical);
                }
            }
        }

        return keys;
    }

    public async Task<IReadOnlyDictionary<string, string>> GetAllAsync(string prefix, CancellationToken cancellationToken = default)
    {
        var logicalKeys = await ListKeysAsync(prefix, cancellationToken).ConfigureAwait(false);
        var result = new Dictionary<string, string>(logicalKeys.Count, StringComparer.Ordinal);
        foreach (var key in logicalKeys)
        {
            // Each key is read again through GetAsync. The repeated bag reads are served by the
            // secret store's cache while it is fresh.
            var value = await GetAsync<string?>(key, default, cancellationToken).ConfigureAwait(false);
            if (value is not null)
            {
                result[key] = value;
            }
        }

        return result;
    }

    public async Task SetManyAsync(
        IReadOnlyDictionary<string, string> values,
        TimeSpan? expiry = null,
        CancellationToken cancellationToken = default)
    {
        // Group per-path so a bulk write is one read-modify-write per secret (and per-path
        // locking keeps each group's bag intact).
        foreach (var group in values.GroupBy(kv => MapKey(kv.Key).path))
        {
            var path = group.Key;
            var gate = s_pathLocks.GetOrAdd(path, static _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var bag = await ReadBagAsync(path, cancellationToken).ConfigureAwait(false);
                foreach (var kv in group)
                {
                    var (_, configKey) = MapKey(kv.Key);
                    // Values are written as raw strings here, with no JSON encoding, unlike
                    // SetAsync.
                    bag[configKey] = kv.Value;
                }

                await _store.WriteAsync(path, JsonSerializer.Serialize(bag, s_json), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                gate.Release();
            }
        }
    }

    #endregion

    #region IConfigurationObservable

    // A store-level subscription carries no useful signal here, so subscribing is a deliberate
    // no-op.
    public IDisposable Subscribe(string keyPattern, Action<ConfigurationChangeEvent> onChange) =>
        NoopSubscription.Instance;

    #endregion

    #region Key mapping

    /// <summary>
    /// Maps a logical config key to the secret path holding its settings bag and the JSON field
    /// name within that bag. Each access level has a fixed home bag inside this container's
    /// tenant.
    /// </summary>
    internal (string path, string configKey) MapKey(string key)
    {
        if (key.StartsWith(ScopedKeyPrefix, StringComparison.Ordinal))
        {
            var segments = key[ScopedKeyPrefix.Length..];
            var separator = segments.IndexOf(':');
            // A separator at 0 means an empty plugin id, and -1 means there is nothing after it.
            // Both throw.
            if (separator <= 0)
            {
                throw new ArgumentException($"Malformed plugin config key: '{key}'");
            }

            var pluginId = SafeSegment(segments[..separator]);
            var rest = segments[(separator + 1)..];

            // The tenant id embedded in the key is not used: a tenant key always resolves to
            // this container's own tenant bag. Malformed keys throw.
            if (rest.StartsWith("tenant:", StringComparison.Ordinal))
            {
                var afterTenant = rest["tenant:".Length..];
                var tenantSep = afterTenant.IndexOf(':');
                if (tenantSep <= 0)
                {
                    // The id segment after "tenant:" must be non-empty and followed by ':'. The
                    // field name is everything after that ':' and may itself contain ':'.
                    throw new ArgumentException($"Malformed tenant-scoped plugin config key: '{key}'");
                }

                // For example, plugin:config:branding:tenant:generic:PrimaryColor maps to
                // tenants/{tenant}/plugins/branding/_settings/tenant, field PrimaryColor.
                return ($"tenants/{SafeSegment(_boundTenantId)}/plugins/{pluginId}/_settings/tenant",
                    afterTenant[(tenantSep + 1)..]);
            }

            if (rest.StartsWith("user:", StringComparison.Ordinal))
            {
                var afterUser = rest["user:".Length..];
                var userSep = afterUser.IndexOf(':');
                if (userSep <= 0)
                {
                    throw new ArgumentException($"Malformed user-scoped plugin config key: '{key}'");
                }

                // The user from the key is embedded in the path, so each user's settings stay in
                // their own bag rather than the shared tenant bag. Malformed keys throw.
                var keyUser = SafeSegment(afterUser[..userSep]);
                // For example, plugin:config:branding:user:u1:Theme maps to
                // tenants/{tenant}/users/u1/plugins/branding/_settings, field Theme.
                return ($"tenants/{SafeSegment(_boundTenantId)}/users/{keyUser}/plugins/{pluginId}/_settings",
                    afterUser[(userSep + 1)..]);
            }

            // Any other level keeps the whole remainder as the field name. For example,
            // plugin:config:branding:Logo maps to the system bag, field Logo.
            return ($"tenants/{SafeSegment(_boundTenantId)}/plugins/{pluginId}/_settings/system", rest);
        }

        // Everything else is host/system configuration: ':' → '/'.
        return ($"tenants/{SafeSegment(_boundTenantId)}/config/{key.Replace(':', '/')}", "value");
    }

    // List-prefix resolution: a plugin-settings prefix is answered by enumerating the backing
    // bag that could hold keys under it (keys are derived from the payload, never stored).
    private IEnumerable<(string path, string keyPrefix)> ResolvePathsForListPrefix(string prefix)
    {
        if (!prefix.StartsWith(ScopedKeyPrefix, StringComparison.Ordinal))
        {
            // System/host config is not enumerable here.
            yield break;
        }

        var segments = prefix[ScopedKeyPrefix.Length..];
        if (string.IsNullOrEmpty(segments))
        {
            yield break;
        }

        // Normalize a trailing separator so "Plug" and "Plug:" both target plugin "Plug"
        // (the ListKeysAsync StartsWith filter still applies the exact prefix afterward).
        var trimmed = segments.EndsWith(':') ? segments[..^1] : segments;
        var firstSeparator = trimmed.IndexOf(':');
        // For example, "plugin:config:Plug:" becomes trimmed "Plug" with an empty remainder, so it
        // selects the system bag with key prefix "plugin:config:Plug:".
        var pluginId = SafeSegment(firstSeparator < 0 ? trimmed : trimmed[..firstSeparator]);
        var afterPlugin = firstSeparator < 0 ? string.Empty : trimmed[(firstSeparator + 1)..];

        var pluginPrefix = $"{ScopedKeyPrefix}{pluginId}:";

        // Enumeration stays narrowed to the one bag of this container's tenant that matches
        // the prefix's level.
        if (afterPlugin.StartsWith("tenant:", StringComparison.Ordinal))
        {
            yield return ($"tenants/{SafeSegment(_boundTenantId)}/plugins/{pluginId}/_settings/tenant",
                $"{pluginPrefix}tenant:{afterPlugin["tenant:".Length..]}:");
            yield break;
        }

        if (afterPlugin.StartsWith("user:", StringComparison.Ordinal))
        {
            // A user-level list prefix enumerates that user's own bag.
            var afterUser = afterPlugin["user:".Length..];
            var userSep = afterUser.IndexOf(':');
            // A prefix that stops inside the user id, such as "user:u", is treated as the whole
            // user id "u".
            var keyUser = SafeSegment(userSep < 0 ? afterUser : afterUser[..userSep]);
            yield return ($"tenants/{SafeSegment(_boundTenantId)}/users/{keyUser}/plugins/{pluginId}/_settings",
                $"{ScopedKeyPrefix}{pluginId}:user:{keyUser}:");
            yield break;
        }

        yield return ($"tenants/{SafeSegment(_boundTenantId)}/plugins/{pluginId}/_settings/system", pluginPrefix);
    }

    #endregion

    #region Internals

    private async Task<Dictionary<string, string>> ReadBagAsync(string path, CancellationToken ct)
    {
        try
        {
            var raw = await _store.ReadAsync(path, ct).ConfigureAwait(false);
            if (string.IsNullOrEmpty(raw))
            {
                return new Dictionary<string, string>(StringComparer.Ordinal);
            }

            // A JSON null yields an empty bag. A non-string field value, such as a number or an
            // object, fails to deserialize, and the whole bag is then read as empty.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(raw, s_json) ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "VaultConfigurationStore: settings at {Path} are not a JSON object — treating as empty.", path);
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Ids outside the charset become lowercase UTF-8 hex. For example, "a/b" becomes "612f62",
    /// which keeps '/' out of the path.
    /// </summary>
    private static string SafeSegment(string s) =>
        s_safeSegment.IsMatch(s) ? s : Convert.ToHexString(Encoding.UTF8.GetBytes(s)).ToLowerInvariant();

    /// <summary>
    /// Bag fields are stored as text — there is no per-field type-tagged storage. Typed reads
    /// therefore rely on text coercion: strings pass through; numbers/bools/objects are parsed
    /// from the JSON text, falling back to invariant-culture conversion and then the default.
    /// </summary>
    private static T? CoerceValue<T>(string raw, T? defaultValue)
    {
        if (typeof(T) == typeof(string))
        {
            return (T)(object)raw;
        }

        try
        {
            // A JSON parse handles numbers, lowercase true/false and objects.
            return JsonSerializer.Deserialize<T>(raw, s_json);
        }
        catch
        {
            try
            {
                // This handles text that JSON rejects. For example, "True" into bool passes here.
                return (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }
    }

    private sealed class NoopSubscription : IDisposable
    {
        public static readonly NoopSubscription Instance = new();
        public void Dispose() { }
    }

    #endregion
}
