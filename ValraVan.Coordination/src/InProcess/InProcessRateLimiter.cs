/*
 * Keeps a queue of hit times for each key, in arrival order. Every call, under a lock on the
 * dictionary, first drops the hits at or before the window's start and then counts what remains.
 * Check and consume share one path that differs only in cost.
 */
namespace ValraVan.Coordination.InProcess;

/// <summary>
/// Sliding-window rate limiter kept in this process's memory: the single-process (standalone)
/// rate-limit driver. Each key remembers the times of its recent hits within the window.
/// </summary>
public sealed class InProcessRateLimiter(TimeProvider? timeProvider = null) : IRateLimiter
{
    private readonly TimeProvider _time = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// The oldest hit is at the front, so pruning and the reset time only need Peek.
    /// </summary>
    private readonly Dictionary<string, Queue<DateTimeOffset>> _hits = new(StringComparer.Ordinal);

    /// <inheritdoc />
    public Task<RateLimitResult> CheckAsync(string key, int limit, TimeSpan window, CancellationToken cancellationToken = default)
        => Task.FromResult(Apply(key, limit, window, 0));

    /// <inheritdoc />
    public Task<RateLimitResult> ConsumeAsync(string key, int limit, TimeSpan window, int cost = 1, CancellationToken cancellationToken = default)
        => Task.FromResult(Apply(key, limit, window, cost));

    /// <inheritdoc />
    public Task<RateLimitStatus> GetStatusAsync(string key, int limit, TimeSpan window, CancellationToken cancellationToken = default)
    {
        var now = _time.GetUtcNow();
        lock (_hits)
        {
            var hits = Prune(key, now, window);
            return Task.FromResult(new RateLimitStatus
            {
                CurrentCount = hits.Count,
                Limit = limit,
                Remaining = Math.Max(0, limit - hits.Count),
                ResetAt = ResetAt(hits, now, window),
            });
        }
    }

    /// <inheritdoc />
    public Task ResetAsync(string key, CancellationToken cancellationToken = default)
    {
        lock (_hits) _hits.Remove(key);
        return Task.CompletedTask;
    }

    /// <summary>Checks (cost 0) or consumes <paramref name="cost"/> hits against the window.</summary>
    private RateLimitResult Apply(string key, int limit, TimeSpan window, int cost)
    {
        var now = _time.GetUtcNow();
        lock (_hits)
        {
            var hits = Prune(key, now, window);
            // A check asks whether one more hit would fit, while a consume needs room for the
            // whole cost. With limit 5 and 4 live hits, a check and a cost-1 consume pass, but a
            // cost-2 consume is denied.
            var allowed = cost == 0 ? hits.Count < limit : hits.Count + cost <= limit;
            if (!allowed)
            {
                // A denied call records nothing. Its retry time runs until the oldest hit leaves
                // the window, clamped to zero.
                var resetAt = ResetAt(hits, now, window);
                var retryAfter = resetAt - now;
                return RateLimitResult.Denied(limit, resetAt, retryAfter < TimeSpan.Zero ? TimeSpan.Zero : retryAfter, hits.Count);
            }

            // Each unit of cost is a separate entry at the same instant, so all of them expire
            // together.
            for (var i = 0; i < cost; i++) hits.Enqueue(now);
            return RateLimitResult.Allowed(limit - hits.Count, limit, ResetAt(hits, now, window), hits.Count);
        }
    }

    private Queue<DateTimeOffset> Prune(string key, DateTimeOffset now, TimeSpan window)
    {
        // An unknown key gets an empty queue stored, so even a status read leaves an entry behind.
        // A hit exactly one window old counts as expired.
        if (!_hits.TryGetValue(key, out var hits)) _hits[key] = hits = new Queue<DateTimeOffset>();
        while (hits.Count > 0 && hits.Peek() <= now - window) hits.Dequeue();
        return hits;
    }

    /// <summary>
    /// With no live hits, the reset is a full window from now.
    /// </summary>
    private static DateTimeOffset ResetAt(Queue<DateTimeOffset> hits, DateTimeOffset now, TimeSpan window)
        => hits.Count > 0 ? hits.Peek() + window : now + window;
}
