/*
 * Caches string secrets read through an ISecretProvider, keeping one entry per path, and
 * serializes access to each path with a shared pool of striped locks. Each value travels inside a
 * SecretWrapper, so the provider stores an object with a single Value property rather than a bare
 * string. ReadAsync fills the cache on a miss. WriteAsync and DeleteAsync update or drop the entry
 * only after the provider call returns, so the cache follows the last successful change.
 * ExistsAsync and the two invalidation methods use the cache without taking a lock.
 */
using System.Collections.Concurrent;
using System.Linq;
using ValraVan.Configuration.Abstractions;
using ValraVan.Application.Plugins.Services;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Secrets;

/// <summary>
/// Vault-backed implementation of ISecretStore.
/// Reads and writes secret values through an <see cref="ISecretProvider"/> and caches reads per path.
/// </summary>
public class VaultSecretStore : ISecretStore
{
    private readonly ISecretProvider _secretProvider;
    private readonly ILogger<VaultSecretStore> _logger;
    private readonly TimeSpan _cacheTtl;
    private readonly ConcurrentDictionary<string, CachedSecret> _cache = new();
    /// <summary>
    /// The 32 stripes are static, so every instance shares them. Two different paths can land on
    /// the same stripe and then wait on each other even though they are unrelated.
    /// </summary>
    private static readonly SemaphoreSlim[] LockStripes = Enumerable
        .Range(0, 32)
        .Select(_ => new SemaphoreSlim(1, 1))
        .ToArray();

    /// <summary>
    /// Initializes a new instance of the VaultSecretStore class.
    /// </summary>
    /// <param name="secretProvider">The Vault secret provider for reading/writing secrets.</param>
    /// <param name="logger">Logger instance for structured logging.</param>
    /// <param name="cacheTtl">Time-to-live for cached secrets (default: 5 minutes).</param>
    public VaultSecretStore(
        ISecretProvider secretProvider,
        ILogger<VaultSecretStore> logger,
        TimeSpan? cacheTtl = null)
    {
        _secretProvider = secretProvider ?? throw new ArgumentNullException(nameof(secretProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _cacheTtl = cacheTtl ?? TimeSpan.FromMinutes(5);
    }

    /// <summary>
    /// Reads a secret value from Vault at the specified path.
    /// </summary>
    public async Task<string?> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        // Casting to uint keeps a negative hash from producing a negative index. For example, a
        // hash of -5 becomes 4294967291, and 4294967291 % 32 = 27. A given path string always
        // reaches the same stripe within one process.
        var lockIndex = (uint)path.GetHashCode() % (uint)LockStripes.Length;
        var lockObj = LockStripes[lockIndex];

        await lockObj.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An entry counts as fresh until UtcNow passes ExpiresAt. A fresh entry is returned
            // even when its Value is null.
            if (_cache.TryGetValue(path, out var cached) && !cached.IsExpired)
            {
                _logger.LogDebug("Cache hit for secret: {Path}", MaskPath(path));
                return cached.Value;
            }

            _logger.LogInformation("VaultSecretStore cache miss: {Path}, fetching from Vault", MaskPath(path));

            var secretData = await _secretProvider.GetSecretAsync<SecretWrapper>(path, cancellationToken)
                .ConfigureAwait(false);

            // A missing secret is cached as null for a fixed minute instead of the configured TTL.
            // During that minute, repeated reads and ExistsAsync calls return without asking the
            // provider.
            if (secretData is null)
            {
                _cache[path] = new CachedSecret
                {
                    Value = null,
                    ExpiresAt = DateTime.UtcNow.Add(TimeSpan.FromMinutes(1))
                };
                return null;
            }

            _cache[path] = new CachedSecret
            {
                Value = secretData.Value,
                ExpiresAt = DateTime.UtcNow.Add(_cacheTtl)
            };

            _logger.LogDebug("Secret retrieved from Vault: {Path}", MaskPath(path));

            return secretData.Value;
        }
        catch (Exception ex)
        {
            // Every exception thrown by the provider fetch lands here, and none is rethrown to the
            // caller.
            _logger.LogWarning(ex, "Failed to read secret at path: {Path} — {Error}", MaskPath(path), ex.Message);

            // Stale-cache fallback (resilience): serve the last known value on a Vault error,
            // even past expiry, rather than failing the caller. Null only if nothing was ever
            // cached.
            if (_cache.TryGetValue(path, out var stale) && stale.Value is not null)
            {
                // Any non-null cached value is served here, whatever its expiry. A null (negative)
                // entry is skipped, so the method then returns null.
                _logger.LogWarning("Using stale cached value for {Path}", MaskPath(path));
                return stale.Value;
            }

            return null;
        }
        finally
        {
            lockObj.Release();
        }
    }

    /// <summary>
    /// Writes a secret value to Vault at the specified path.
    /// </summary>
    public async Task WriteAsync(string path, string value, CancellationToken cancellationToken = default)
    {
        var lockIndex = (uint)path.GetHashCode() % (uint)LockStripes.Length;
        var lockObj = LockStripes[lockIndex];

        await lockObj.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _logger.LogInformation("Writing secret to Vault: {Path}", MaskPath(path));

            var secretData = new SecretWrapper { Value = value };

            await _secretProvider.SetSecretAsync(path, secretData, cancellationToken)
                .ConfigureAwait(false);

            // The cache is refreshed only after SetSecretAsync returns. If the provider throws,
            // the exception propagates and the previous entry, if any, is left unchanged.
            _cache[path] = new CachedSecret
            {
                Value = value,
                ExpiresAt = DateTime.UtcNow.Add(_cacheTtl)
            };

            _logger.LogInformation("Secret written to Vault: {Path}", MaskPath(path));
        }
        finally
        {
            lockObj.Release();
        }
    }

    /// <summary>
    /// Deletes a secret value from Vault.
    /// </summary>
    public async Task DeleteAsync(string path, CancellationToken cancellationToken = default)
    {
        var lockIndex = (uint)path.GetHashCode() % (uint)LockStripes.Length;
        var lockObj = LockStripes[lockIndex];

        await lockObj.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _logger.LogInformation("Deleting secret from Vault: {Path}", MaskPath(path));

            await _secretProvider.DeleteSecretAsync(path, cancellationToken)
                .ConfigureAwait(false);

            // The entry is removed outright rather than cached as null, so the next ReadAsync asks
            // the provider again.
            _cache.TryRemove(path, out _);

            _logger.LogInformation("Secret deleted from Vault: {Path}", MaskPath(path));
        }
        finally
        {
            lockObj.Release();
        }
    }

    /// <summary>
    /// Checks if a secret exists at the specified path.
    /// </summary>
    public async Task<bool> ExistsAsync(string path, CancellationToken cancellationToken = default)
    {
        // Unlike ReadAsync, this check ignores the lock stripes. A fresh negative entry answers
        // false without calling the provider.
        if (_cache.TryGetValue(path, out var cached) && !cached.IsExpired)
        {
            return cached.Value is not null;
        }

        return await _secretProvider.ExistsAsync(path, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Invalidates the cache for a specific path.
    /// </summary>
    public void InvalidateCache(string path)
    {
        _cache.TryRemove(path, out _);
        _logger.LogDebug("Cache invalidated for: {Path}", MaskPath(path));
    }

    /// <summary>
    /// Invalidates cache entries matching a prefix.
    /// </summary>
    public void InvalidateCacheByPrefix(string prefix)
    {
        // The prefix match ignores case, although the cache dictionary itself uses its default
        // case-sensitive comparer. A prefix of "Tenants/" therefore also removes entries stored
        // under "tenants/".
        var keysToRemove = _cache.Keys.Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        foreach (var key in keysToRemove)
        {
            _cache.TryRemove(key, out _);
        }
        _logger.LogDebug("Cache invalidated for prefix: {Prefix}, removed {Count} entries", MaskPath(prefix), keysToRemove.Count);
    }

    /// <summary>
    /// Used only when writing log messages. The cache and the provider always receive the unmasked
    /// path.
    /// </summary>
    private static string MaskPath(string path)
    {
        var parts = path.Split('/');
        if (parts.Length > 3)
        {
            for (var i = 0; i < parts.Length; i++)
            {
                if (parts[i].StartsWith("user", StringComparison.OrdinalIgnoreCase) && i + 1 < parts.Length)
                {
                    parts[i + 1] = "***";
                }
            }
        }
        return string.Join('/', parts);
    }

    private class SecretWrapper
    {
        public string? Value { get; init; }
    }

    private class CachedSecret
    {
        public string? Value { get; init; }
        public DateTime ExpiresAt { get; init; }
        public bool IsExpired => DateTime.UtcNow > ExpiresAt;
    }
}
