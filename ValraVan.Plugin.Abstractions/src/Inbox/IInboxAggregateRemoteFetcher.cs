namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// A plugin that can fetch a live remote snapshot for an inbox aggregate, within the
/// caller's scope.
/// </summary>
public interface IInboxAggregateRemoteFetcher
{
    string Source { get; }

    /// <summary>
    /// The snapshot is fetched within the caller's scope, never beyond it.
    /// </summary>
    Task<ValraVan.Domain.Inbox.RemoteSnapshot> FetchAsync(string aggregateKey, ScopeContext scope, CancellationToken ct);
}
