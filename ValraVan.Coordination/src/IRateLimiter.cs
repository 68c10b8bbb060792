/*
 * Declares a keyed rate limiter; every call but ResetAsync passes the limit and window along with
 * the key.
 */
namespace ValraVan.Coordination;

public interface IRateLimiter
{
    Task<RateLimitResult> CheckAsync(string key, int limit, TimeSpan window, CancellationToken cancellationToken = default);
    /// <summary>
    /// Only this call takes a cost, which defaults to one.
    /// </summary>
    Task<RateLimitResult> ConsumeAsync(string key, int limit, TimeSpan window, int cost = 1, CancellationToken cancellationToken = default);
    Task<RateLimitStatus> GetStatusAsync(string key, int limit, TimeSpan window, CancellationToken cancellationToken = default);
    Task ResetAsync(string key, CancellationToken cancellationToken = default);
}
