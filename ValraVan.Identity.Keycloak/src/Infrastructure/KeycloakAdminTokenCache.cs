using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace ValraVan.Identity.Keycloak.Infrastructure;

/// <summary>
/// Manages the Keycloak admin API access token lifecycle.
/// </summary>
public class KeycloakAdminTokenCache : IDisposable
{
    private readonly ILogger<KeycloakAdminTokenCache> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Starts with a null token and MinValue expiry, so the first call always refreshes.
    /// </summary>
    private volatile TokenSnapshot _snapshot = new(null, DateTime.MinValue);

    public KeycloakAdminTokenCache(ILogger<KeycloakAdminTokenCache> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Get the current admin token, refreshing if expired or near expiry.
    /// </summary>
    /// <param name="tokenProvider">Factory that obtains a fresh admin token + expires_in seconds</param>
    public async Task<string> GetOrRefreshAsync(
        Func<CancellationToken, Task<(string token, int expiresInSeconds)>> tokenProvider,
        CancellationToken cancellationToken = default)
    {
        var snapshot = _snapshot;
        // Lock-free fast path: volatile reads of an immutable snapshot make token and expiry
        // always consistent with each other.
        if (snapshot.IsValid)
        {
            _logger.LogTrace("Admin token cache hit. Expires in {Seconds}s", (snapshot.ExpiresAt - DateTime.UtcNow).TotalSeconds);
            return snapshot.Token!;
        }

        // Acquire semaphore for refresh (SemaphoreSlim supports async await within)
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Double-check after acquiring lock
            snapshot = _snapshot;
            // Waiters that queued behind a refresh find the new token here and skip a second
            // fetch.
            if (snapshot.IsValid)
            {
                _logger.LogTrace("Admin token already refreshed by another thread");
                return snapshot.Token!;
            }

            _logger.LogDebug("Admin token cache miss or expired. Refreshing...");

            // If the provider throws, the old snapshot stays and the lock is released in finally.
            var (token, expiresInSeconds) = await tokenProvider(cancellationToken).ConfigureAwait(false);

            // Compute effective TTL, respecting buffer but ensuring we don't exceed actual expiry
            var ttl = Math.Min(Math.Max(expiresInSeconds - 60, 5), expiresInSeconds);
            var expiresAt = DateTime.UtcNow.AddSeconds(ttl);

            _snapshot = new TokenSnapshot(token, expiresAt);

            _logger.LogInformation("Admin token refreshed successfully. Valid for {ExpiresIn}s (cache expires at {ExpiresAt})",
                expiresInSeconds, expiresAt);

            return token;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Invalidate the cached token (e.g., when token is rejected by the API).
    /// </summary>
    public async Task InvalidateAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Taken under the lock so it does not race with a refresh in progress; the next
            // GetOrRefreshAsync fetches anew.
            _snapshot = new TokenSnapshot(null, DateTime.MinValue);
            _logger.LogInformation("Admin token cache invalidated");
        }
        finally
        {
            _lock.Release();
        }
    }

    public void Dispose()
    {
        _lock.Dispose();
        GC.SuppressFinalize(this);
    }

    private sealed record TokenSnapshot(string? Token, DateTime ExpiresAt)
    {
        /// <summary>
        /// Compared against UTC; ExpiresAt is always set from UtcNow.
        /// </summary>
        public bool IsValid => Token is not null && DateTime.UtcNow < ExpiresAt;
    }
}
