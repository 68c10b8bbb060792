using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Resilience;

/// <summary>
/// Optimistic-concurrency retry for an async aggregate update.
///
/// The shared place for the "reload → re-apply → retry the write"
/// discipline: aggregate updates that want concurrency-safety route through
/// <see cref="ExecuteAsync{T}"/> rather than hand-rolling their own retry
/// around <see cref="ConcurrencyException"/>.
/// </summary>
public static class ConcurrencyRetry
{
    /// <summary>
    /// Default attempt cap — an initial attempt plus up to three reload-and-
    /// retry rounds.
    /// </summary>
    public const int DefaultMaxAttempts = 4;

    /// <summary>
    /// Saves <paramref name="current"/> via <paramref name="save"/>, and on each
    /// <see cref="ConcurrencyException"/> (lost optimistic-lock race) reloads the
    /// aggregate via <paramref name="reload"/>, has <paramref name="reapply"/>
    /// re-play the caller's mutation onto that freshly-loaded instance, and
    /// saves again — up to <paramref name="maxAttempts"/> total save attempts
    /// (an initial attempt plus up to <c>maxAttempts - 1</c> retry rounds).
    ///
    /// Returns <c>true</c> when some save succeeds; <c>false</c> when
    /// <paramref name="reload"/> finds the aggregate gone entirely (deleted out
    /// from under us) or when <paramref name="reapply"/> asks to stop. A
    /// persistent conflict — every round still loses the race — gives up and
    /// rethrows the final <see cref="ConcurrencyException"/> rather than
    /// retrying forever.
    ///
    /// <paramref name="reload"/> is only consulted on subsequent rounds; the
    /// first save always uses the instance the caller already loaded.
    /// </summary>
    public static async Task<bool> ExecuteAsync<T>(
        T current,
        Func<CancellationToken, Task<T?>> reload,
        Func<T, bool> reapply,
        Func<T, CancellationToken, Task> save,
        CancellationToken cancellationToken,
        int maxAttempts = DefaultMaxAttempts,
        ILogger? logger = null,
        string? subject = null) where T : class
    {
        ArgumentNullException.ThrowIfNull(current);
        ArgumentNullException.ThrowIfNull(reload);
        ArgumentNullException.ThrowIfNull(reapply);
        ArgumentNullException.ThrowIfNull(save);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAttempts, 1);

        // The loop has no exit condition of its own. It ends only by returning, or when the catch
        // filter lets the exception escape on attempt == maxAttempts.
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                await save(current, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch (ConcurrencyException) when (attempt < maxAttempts)
            {
                // Exceptions from reload or save inside this handler are not caught, and they end
                // the loop immediately.
                var fresh = await reload(cancellationToken).ConfigureAwait(false);
                if (fresh is null)
                {
                    // Aggregate deleted out from under us — nothing to retry
                    // the mutation against.
                    return false;
                }

                if (!reapply(fresh))
                {
                    // Re-validation against live state rejected the change —
                    // nothing honest left to retry.
                    return false;
                }

                // Later saves must use the reloaded instance, because re-saving the stale one
                // would conflict again.
                current = fresh;
                logger?.LogDebug(
                    "Write conflicted for {Subject} (attempt {Attempt}/{Max}) — retrying on a fresh load",
                    subject ?? typeof(T).Name, attempt, maxAttempts);
            }
        }
    }
}
