using System.Security;
using System.Text.Json;
using ValraVan.Configuration.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VaultSharp;

namespace ValraVan.Configuration.Vault;

/// <summary>
/// Provides secret resolution by querying HashiCorp Vault.
/// Supports both AppRole and Token authentication, with automatic JSON serialization/deserialization.
/// </summary>
public class VaultSecretResolver : ISecretResolver
{
    private readonly IVaultClient _vaultClient;
    private readonly VaultOptions _options;
    private readonly SecretCache _cache;
    private readonly ILogger<VaultSecretResolver> _logger;

    /// <summary>
    /// Creates a new instance of the VaultSecretResolver.
    /// </summary>
    /// <param name="vaultClient">The pre-configured VaultSharp client.</param>
    /// <param name="options">The HashiCorp Vault options.</param>
    /// <param name="logger">Logger instance.</param>
    public VaultSecretResolver(IVaultClient vaultClient, IOptions<VaultOptions> options, ILogger<VaultSecretResolver> logger)
    {
        _vaultClient = vaultClient ?? throw new ArgumentNullException(nameof(vaultClient));
        _options = options.Value;
        // The passed options instance is validated and used as is, not copied, so changing it
        // later affects this resolver.
        _options.Validate();
        _logger = logger;
        _cache = new SecretCache(_options.DefaultTTL);

        _logger.LogInformation("VaultSecretResolver initialized: Address={Address}, MountPoint={MountPoint}, TTL={TTL}",
            _options.Address, _options.MountPoint, _options.DefaultTTL);
    }

    public async Task<string> ResolveAsync(string path, CancellationToken cancellationToken = default)
    {
        // Holding the path's stripe lock across the cache check and the fetch makes concurrent
        // misses for the same path wait instead of each calling Vault.
        var lockObj = SecretCache.GetLock(path);
        // Cancelling while waiting throws before the try block, so Release is never called for a
        // lock that was not taken.
        await lockObj.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if (_cache.TryGet(path, out var cachedValue))
            {
                _logger.LogDebug("Cache hit for secret: {Path}", path);
                return cachedValue;
            }

            _logger.LogDebug("Cache miss for secret: {Path}, fetching from Vault", path);
            var secretValue = await FetchFromVaultWithRetry(path, cancellationToken).ConfigureAwait(false);
            // A stale value returned as a fallback is also stored here, which gives it a fresh
            // TTL.
            _cache.Set(path, secretValue);
            return secretValue;
        }
        finally
        {
            lockObj.Release();
        }
    }

    /// <summary>
    /// Invalidates a specific cached secret by path.
    /// </summary>
    /// <param name="path">The cached secret path in Vault.</param>
    public void InvalidateKey(string path)
    {
        _logger.LogDebug("Invalidating secret: {Path}", path);
        _cache.InvalidateKey(path);
    }

    /// <summary>
    /// Invalidates all cached secrets, forcing fresh fetches on next access.
    /// This may cause a spike in Vault API usage - use with caution.
    /// </summary>
    public void InvalidateAll()
    {
        // Security monitoring: InvalidateAll() causes cache stampede and triggers
        // a spike in Vault API calls. This is a DDoS indicator if not expected.
        _logger.LogWarning("InvalidateAll() called - this may cause a spike in Vault API usage");
        // Entries are removed outright, so no stale value remains afterwards for fallback.
        _cache.InvalidateAll();
    }

    /// <summary>
    /// Fetches a secret from Vault with exponential backoff retry.
    /// FALLBACK NOTE: For HTTP 401 Unauthorized errors (token expiry, VHSM restart),
    /// retry logic uses exponential backoff but cannot force immediate re-authentication.
    /// VHSM handles re-authentication automatically, but transient 401 errors may cause
    /// delays until the retry window expires.
    /// </summary>
    private async Task<string> FetchFromVaultWithRetry(string path, CancellationToken cancellationToken)
    {
        // Split path into secret path and key by finding the last '/'
        var (secretPath, keyName) = VaultSecretPathParser.ParseRequired(path);

        Exception? lastException = null;
        System.Diagnostics.Stopwatch? stopwatch = null;

        // The loop runs MaxRetries + 1 attempts; with 3, that means 4 attempts.
        for (var attempt = 0; attempt <= _options.MaxRetries; attempt++)
        {
            // Create a fresh stopwatch for each retry attempt to avoid reuse race
            stopwatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Always reads through the KV v2 API, whatever KvVersion is set to.
                var secret = await _vaultClient.V1.Secrets.KeyValue.V2
                    .ReadSecretAsync(secretPath, mountPoint: _options.MountPoint)
                    .ConfigureAwait(false);

                // A key that is present but null gives an empty string, not an error.
                if (keyName != null && secret.Data.Data.ContainsKey(keyName))
                {
                    return secret.Data.Data[keyName]?.ToString() ?? string.Empty;
                }
                else
                {
                    throw new KeyNotFoundException($"Key '{keyName}' was not found within Vault branch '{secretPath}'");
                }
            }
            catch (KeyNotFoundException ex)
            {
                _logger.LogWarning("Secret not found in Vault: {SecretPath}", secretPath);

                // Because of the attempt < MaxRetries condition, setting MaxRetries to 0 turns off
                // stale fallback for all of these specific errors.
                if (_options.UseCacheFallbackOnError && _cache.TryGetExpired(path, out var cachedValue) && attempt < _options.MaxRetries)
                {
                    _logger.LogWarning("Vault secret {SecretPath} not found, using stale cached value", secretPath);

                    return cachedValue;
                }
                throw new ConfigurationException($"Secret not found in Vault: {secretPath}", ex);
            }
            catch (VaultSharp.Core.VaultApiException ex) when (ex.ApiErrors.Any(e => e.ToLower().Contains("403")))
            {
                _logger.LogWarning("Access denied to Vault secret: {SecretPath} --- {Exception}", secretPath, ex);

                if (_options.UseCacheFallbackOnError && _cache.TryGetExpired(path, out var cachedValue) && attempt < _options.MaxRetries)
                {
                    _logger.LogWarning("Using stale cached value for {ApiException} forbidden Vault secret: {SecretPath}", ex, secretPath);

                    return cachedValue;
                }
                // Handled status codes throw straight away instead of retrying.
                throw new SecurityException($"Access denied to Vault secret: {secretPath}", ex);
            }
            catch (VaultSharp.Core.VaultApiException ex) when (ex.ApiErrors.Any(e => e.ToLower().Contains("404")))
            {
                _logger.LogWarning("Secret not found in Vault: {SecretPath} --- {Exception}", secretPath, ex);

                if (_options.UseCacheFallbackOnError && _cache.TryGetExpired(path, out var cachedValue) && attempt < _options.MaxRetries)
                {
                    _logger.LogWarning("Using stale cached value for {ApiException} 404 Vault secret: {SecretPath}", ex, secretPath);

                    return cachedValue;
                }
                throw new ConfigurationException($"Secret not found in Vault: {secretPath}", ex);
            }
            catch (VaultSharp.Core.VaultApiException ex) when (ex.ApiErrors.Any(e => e.ToLower().Contains("401")))
            {
                _logger.LogWarning("Unauthorized to Vault secret: {SecretPath} --- {Exception}", secretPath, ex);

                if (_options.UseCacheFallbackOnError && _cache.TryGetExpired(path, out var cachedValue) && attempt < _options.MaxRetries)
                {
                    _logger.LogWarning("Using stale cached value for {ApiException} unauthorized Vault secret: {SecretPath}", ex, secretPath);

                    return cachedValue;
                }
                throw new SecurityException($"Unauthorized to Vault secret: {secretPath}", ex);
            }
            catch (VaultSharp.Core.VaultApiException ex) when (ex.ApiErrors.Any(e => e.ToLower().Contains("410")))
            {
                _logger.LogWarning("GONE for Vault secret: {SecretPath} --- {Exception}", secretPath, ex);

                if (_options.UseCacheFallbackOnError && _cache.TryGetExpired(path, out var cachedValue) && attempt < _options.MaxRetries)
                {
                    _logger.LogWarning("Using stale cached value for {ApiException} 410 Vault secret: {SecretPath}", ex, secretPath);

                    return cachedValue;
                }
                throw new ConfigurationException($"GONE for Vault secret: {secretPath}", ex);
            }
            catch (Exception ex)
            {
                // Only errors not caught above are retried with backoff.
                lastException = ex;
                _logger.LogWarning(ex, "Failed to fetch secret from Vault, attempt {Attempt}/{MaxRetries}: {SecretPath}",
                    attempt + 1, _options.MaxRetries + 1, secretPath);

                // If this is the last attempt, break out of loop
                if (attempt >= _options.MaxRetries)
                {
                    break;
                }

                // Exponential backoff + jitter to avoid thundering herd on retry
                var retryDelay = _options.RetryDelay * Math.Pow(2, attempt);
                var jitter = TimeSpan.FromMilliseconds(Random.Shared.NextDouble() * 200);
                stopwatch = System.Diagnostics.Stopwatch.StartNew();

                // Cancellation during the delay throws OperationCanceledException out of the loop,
                // with no cache fallback.
                await Task.Delay(retryDelay + jitter, cancellationToken).ConfigureAwait(false);
            }
        }

        // SECURITY: Last attempt failed - use cache fallback if enabled
        // This handles HTTP 401 errors that may occur:
        // - After VHSM restart (token invalidated)
        // - After token expiry (when VHSM's auto-renewal fails)
        // - During network transient auth failures
        // Cache fallback provides resilience, however true drift recovery requires:
        // - Cache invalidation via VaultConfigurationProvider.InvalidateKey()
        // - Or provider recreation after VHSM restart
        // For most applications, stale cache values are acceptable for 401 scenarios.
        if (lastException != null && _options.UseCacheFallbackOnError && _cache.TryGetExpired(path, out var fallbackValue))
        {
            _logger.LogWarning("Using stale cached value for {SecretPath} after {UseCacheFallbackOnError} fetch attempt failed: {Message}",
                secretPath, _options.UseCacheFallbackOnError, lastException.Message);
            return fallbackValue;
        }

        throw new ConfigurationException($"Failed to resolve secret from Vault after {_options.MaxRetries + 1} attempts: {secretPath}", lastException);
    }
}
