namespace ValraVan.Infrastructure.Sync;

/// <summary>
/// Handles one sync intent type on the replica, AFTER passing the arrival chain
/// (tenant fence → causal order → poison gate). Receipt is immediate; the change
/// is PENDING and applies only on human approval. Registered per intent type via
/// <see cref="ValraVan.Infrastructure.Sync.SyncEngineOptions"/>.
/// </summary>
public interface ISyncIntentHandler
{
   /// <summary>The intent type this handler owns (e.g. <c>schedule.updated</c>).</summary>
   string Kind { get; }

   /// <summary>Records the intent as a PENDING inbox item for the human queue.</summary>
   Task HandleAsync(SyncIntent intent, string origin, CancellationToken cancellationToken);
}
