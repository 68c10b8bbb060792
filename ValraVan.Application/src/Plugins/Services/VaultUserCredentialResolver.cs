using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValraVan.Plugin.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Plugins.Services;

/// <summary>
/// Resolves per-user plugin credentials from the secret store.
/// Uses caching to avoid repeated secret store calls within a request.
/// </summary>
/// <remarks>
/// <para><strong>SECURITY</strong>: Provides per-user credential isolation by reading from
/// Vault paths scoped to tenant and user. This ensures proper credential isolation in
/// multi-tenant deployments.</para>
/// </remarks>
public class VaultUserCredentialResolver : IUserCredentialResolver
{
    private readonly ISecretStore _secretStore;
    private readonly ILogger<VaultUserCredentialResolver> _logger;
    private readonly ConcurrentDictionary<string, CachedCredentials> _cache = new();
    private readonly TimeSpan _cacheTtl;
    private readonly string _vaultBasePath;

    /// <summary>
    /// Static JSON deserialization options (cached to avoid repeated allocation).
    /// </summary>
    private static readonly JsonSerializerOptions s_deserializeOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    // Striped locks for thundering herd prevention
    private const int LockStripeCount = 32;
    /// <summary>
    /// Static, so all resolver instances in the process share the 32 stripes. Different keys can
    /// hash to the same stripe and wait on each other.
    /// </summary>
    private static readonly SemaphoreSlim[] LockStripes =
        Enumerable.Range(0, LockStripeCount).Select(_ => new SemaphoreSlim(1, 1)).ToArray();

    /// <summary>
    /// Regex matching the "safe segment" shape allowed for
    /// Vault path components.
    /// </summary>
    private static readonly Regex SafePathSegment = new(
        @"^[a-zA-Z0-9\-_.]{1,128}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Initializes a new instance of the <see cref="VaultUserCredentialResolver"/> class.
    /// </summary>
    /// <param name="secretStore">Secret store for reading credentials.</param>
    /// <param name="logger">Logger instance.</param>
    /// <param name="vaultBasePath">Base path in Vault for tenant credentials (default: "tenants").</param>
    /// <param name="cacheTtl">Cache TTL for resolved credentials (default: 5 minutes).</param>
    public VaultUserCredentialResolver(
        ISecretStore secretStore,
        ILogger<VaultUserCredentialResolver> logger,
        string vaultBasePath = "tenants",
        TimeSpan? cacheTtl = null)
    {
        _secretStore = secretStore ?? throw new ArgumentNullException(nameof(secretStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _vaultBasePath = vaultBasePath;
        _cacheTtl = cacheTtl ?? TimeSpan.FromMinutes(5);
    }

    /// <inheritdoc />
    public async Task<T?> GetAsync<T>(
        ScopeContext context,
        string pluginName,
        CancellationToken cancellationToken = default) where T : class, new()
    {
        var cacheKey = GetCacheKey(context, pluginName);
        // The uint casts keep a negative hash code from producing a negative index; string hash
        // codes vary per process, which is harmless here because only this process's stripes use
        // them.
        var lockObj = LockStripes[(int)((uint)cacheKey.GetHashCode() % (uint)LockStripes.Length)];
        // Holding the stripe across the cache check and the store read means concurrent misses for
        // one key make a single store call.
        await lockObj.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Check cache first (now safe from race condition)
            if (_cache.TryGetValue(cacheKey, out var cached) && !cached.IsExpired)
            {
                _logger.LogDebug(
                    "Cache hit for {Plugin} credentials for user {UserId}",
                    pluginName,
                    context.UserId);

                // The cache holds raw JSON, so each hit deserializes a fresh object and callers
                // never share one instance.
                return cached.Value != null
                    ? JsonSerializer.Deserialize<T>(cached.Value, s_deserializeOptions)
                    : null;
            }

            // Read from the secret store (under stripe lock)
            var vaultPath = GetVaultPath(context, pluginName);
            var jsonValue = await _secretStore.ReadAsync(
                $"{vaultPath}/_credentials",
                cancellationToken)
                .ConfigureAwait(false);

            if (string.IsNullOrEmpty(jsonValue))
            {
                // Cache negative result briefly to avoid hammering the secret store
                _cache[cacheKey] = new CachedCredentials
                {
                    Value = null,
                    ExpiresAt = DateTime.UtcNow.Add(TimeSpan.FromMinutes(1))
                };

                // A null read here (missing path, inactive credential, store
                // errors) must be visible at the default Warning level.
                _logger.LogWarning(
                    "No {Plugin} credentials found for user {UserId} (storageKey={StorageKey}, path={Path}, cacheKey={CacheKey}) — caching negative result",
                    pluginName,
                    context.UserId,
                    context.StorageUserKey,
                    vaultPath,
                    cacheKey);

                return null;
            }

            // Cache the result
            _cache[cacheKey] = new CachedCredentials
            {
                Value = jsonValue,
                ExpiresAt = DateTime.UtcNow.Add(_cacheTtl)
            };

            _logger.LogInformation(
                "Resolved {Plugin} credentials for user {UserId} from Vault",
                pluginName,
                context.UserId);

            return JsonSerializer.Deserialize<T>(jsonValue, s_deserializeOptions);
        }
        finally
        {
            lockObj.Release();
        }
    }

    /// <inheritdoc />
    public async Task SetAsync<T>(
        ScopeContext context,
        string pluginName,
        T credentials,
        CancellationToken cancellationToken = default) where T : class
    {
        var vaultPath = GetVaultPath(context, pluginName);
        var jsonValue = JsonSerializer.Serialize(credentials, ValraVan.SharedKernel.SafeJson.CamelCase);

        _logger.LogInformation(
            "Setting {Plugin} credentials for user {UserId} at {Path}",
            pluginName,
            context.UserId,
            vaultPath);

        // The write happens before invalidation; if the write throws, the old cached value is
        // kept.
        await _secretStore.WriteAsync($"{vaultPath}/_credentials", jsonValue, cancellationToken).ConfigureAwait(false);

        // Invalidate cache
        InvalidateCache(context, pluginName);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(
        ScopeContext context,
        string pluginName,
        CancellationToken cancellationToken = default)
    {
        var vaultPath = GetVaultPath(context, pluginName);

        _logger.LogInformation(
            "Deleting {Plugin} credentials for user {UserId} at {Path}",
            pluginName,
            context.UserId,
            vaultPath);

        await _secretStore.DeleteAsync($"{vaultPath}/_credentials", cancellationToken).ConfigureAwait(false);

        // Invalidate cache
        InvalidateCache(context, pluginName);
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(
        ScopeContext context,
        string pluginName,
        CancellationToken cancellationToken = default)
    {
        // Use cache first to avoid a secret store round-trip
        var cacheKey = GetCacheKey(context, pluginName);
        // Served from the cache without the stripe lock, so the answer may be stale by up to the
        // cache lifetime.
        if (_cache.TryGetValue(cacheKey, out var cached) && !cached.IsExpired)
        {
            return cached.Value != null;
        }

        // Credentials exist when an entry resolves at all.
        try
        {
            // A deserialization or path-validation error counts as "not configured" instead of
            // failing; cancellation still propagates.
            var result = await GetAsync<GenericCredentials>(context, pluginName, cancellationToken).ConfigureAwait(false);
            return result != null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "ExistsAsync check failed for plugin {Plugin}", pluginName);
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> ListConfiguredPluginsAsync(
        ScopeContext context,
        CancellationToken cancellationToken = default)
    {
        // Check a fixed set of known plugins
        var knownPlugins = new[] { "jira", "github", "minio", "gitlab", "confluence" };
        var configured = new List<string>();

        foreach (var plugin in knownPlugins)
        {
            // Checks run one after another, so a cold cache costs up to five store reads.
            var credentialsExist = await ExistsAsync(context, plugin, cancellationToken)
                .ConfigureAwait(false);

            if (credentialsExist)
            {
                configured.Add(plugin);
            }
        }

        return configured;
    }

    /// <inheritdoc />
    public void InvalidateCache(ScopeContext context, string pluginName)
    {
        var cacheKey = GetCacheKey(context, pluginName);
        _cache.TryRemove(cacheKey, out _);
        // Also clears the secret store's own cache for this path, so the next GetAsync reads fresh
        // data.
        _secretStore.InvalidateCache($"{GetVaultPath(context, pluginName)}/_credentials");

        _logger.LogDebug(
            "Invalidated cache for {Plugin} credentials for user {UserId}",
            pluginName,
            context.UserId);
    }

    /// <inheritdoc />
    public void InvalidateUserCache(ScopeContext context)
    {
        // Must match GetCacheKey's "tenant:custodyKey:" prefix. Unlike InvalidateCache, this
        // leaves the secret store's cache untouched.
        var prefix = $"{context.TenantId}:{context.EffectiveCustodyKey}:";
        var keysToRemove = _cache.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList();

        foreach (var key in keysToRemove)
        {
            _cache.TryRemove(key, out _);
        }

        _logger.LogDebug(
            "Invalidated all cached credentials for user {UserId}",
            context.UserId);
    }

    private static string GetCacheKey(ScopeContext context, string pluginName)
    {
        // The plugin name is lowercased, so "Jira" and "jira" share one cache entry and one path.
        return $"{context.TenantId}:{context.EffectiveCustodyKey}:{pluginName.ToLowerInvariant()}";
    }

    private string GetVaultPath(ScopeContext context, string pluginName)
    {
        var custodyKey = context.EffectiveCustodyKey;

        // Strict regex validation for Vault path components.
        // Refuse anything outside the safe segment shape.
        if (!SafePathSegment.IsMatch(context.TenantId))
        {
            throw new ArgumentException("Invalid TenantId format for Vault path");
        }
        if (!SafePathSegment.IsMatch(custodyKey))
        {
            throw new ArgumentException("Invalid storage user key format for Vault path");
        }
        if (!SafePathSegment.IsMatch(pluginName))
        {
            throw new ArgumentException("Invalid pluginName format for Vault path");
        }

        // Each path segment is validated first, so the result is always
        // base/tenant/users/key/plugins/name with exactly those separators.
        return $"{_vaultBasePath}/{context.TenantId}/users/{custodyKey}/plugins/{pluginName.ToLowerInvariant()}";
    }

    /// <summary>
    /// Cached credentials entry.
    /// </summary>
    private class CachedCredentials
    {
        public string? Value { get; init; }
        public DateTime ExpiresAt { get; init; }
        /// <summary>
        /// ExpiresAt is stored in UTC, so comparing it with UtcNow is unaffected by local time-zone
        /// changes.
        /// </summary>
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;
    }
}
