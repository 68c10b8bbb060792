using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Pipeline.Workers;

/// <summary>
/// Failure-isolation helpers for workers iterating over dependent items.
///
///   <see cref="ForEachItemAsync{T}"/> — sequential loop; a failing
///   item is logged and skipped, the rest still process.
///
///   <see cref="GatherAsync{TKey,TValue}"/> — parallel gather; a failing item
///   reader yields <c>default</c> for its key instead of cancelling siblings.
/// </summary>
public static class WorkerResilience
{
    /// <summary>
    /// Sequential per-item loop that isolates failures: an item whose action
    /// throws is logged and skipped; the loop continues with remaining items.
    /// <paramref name="labelSelector"/> builds the log label.
    /// </summary>
    public static async Task ForEachItemAsync<T>(
        IEnumerable<T> items,
        Func<T, Task> action,
        Func<T, string> labelSelector,
        ILogger logger,
        CancellationToken ct)
    {
        foreach (var item in items)
        {
            // Checked before each item so a cancelled loop stops without starting the next action.
            ct.ThrowIfCancellationRequested();
            try
            {
                await action(item).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // The label selector runs inside the catch, so if it throws, that exception
                // escapes and ends the loop.
                logger.LogWarning(ex, "Worker item failed: {Item}", labelSelector(item));
            }
        }
    }

    /// <summary>
    /// Parallel key→value gather that isolates per-key failures: a reader that
    /// throws yields <c>default</c> for its key, so a failed read never cancels
    /// sibling reads.
    /// </summary>
    public static async Task<List<(TKey Key, TValue? Value)>> GatherAsync<TKey, TValue>(
        IReadOnlyList<TKey> keys,
        Func<TKey, Task<TValue>> reader,
        ILogger logger,
        CancellationToken ct)
        where TKey : notnull
    {
        // All readers start at once with no concurrency limit; the result order matches the order
        // of keys, and duplicate keys produce duplicate entries.
        var results = await Task.WhenAll(keys.Select(async k =>
        {
            try
            {
                var value = await reader(k).ConfigureAwait(false);
                return (k, value);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to read {Key}, skipping", k);
                // For value types this yields the type's default value, so a failed read of zero
                // cannot be told apart from a real zero.
                return (k, default(TValue));
            }
        })).ConfigureAwait(false);

        // Empty keys produce an empty list.
        return results.ToList();
    }
}
