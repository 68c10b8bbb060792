namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// Captures a concurrency-safe mutation (pull, not push). Must be called INSIDE the
/// tracked transaction whose version bump it describes — it joins the current
/// <c>VersionTrackingInterceptor</c> scope by using the same scoped context.
/// </summary>
public interface ISyncAppender
{
   /// <summary>Returns false when sync is off or no entity changed (no-op mutations skip capture).</summary>
   Task<bool> AppendAsync(
      SyncIntent intent,
      CancellationToken cancellationToken = default);

   /// <summary>
   /// Captures an intent compactable under <paramref name="compactionKey"/>: when the
   /// replica has not yet drained the previous value for that key, the pending row's
   /// payload is replaced in place (latest-state-wins, §18.8). Returns false when sync
   /// is off or no tracked mutation joins this scope.
   /// </summary>
   Task<bool> AppendAsync(
      SyncIntent intent,
      string compactionKey,
      CancellationToken cancellationToken = default);
}
