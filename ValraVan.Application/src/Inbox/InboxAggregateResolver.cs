using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.Inbox;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Default <see cref="IInboxAggregateResolver"/>. Composes: local aggregate store, the
/// producer-plugin dispatcher (for hydration), then a caller-supplied hint.
/// </summary>
public sealed class InboxAggregateResolver : IInboxAggregateResolver
{
    private readonly IInboxAggregateStore _store;
    private readonly IPluginDispatcher _dispatcher;
    private readonly IInboxClassificationService _classification;
    private readonly InboxAggregateResolverOptions _opts;
    private readonly ILogger<InboxAggregateResolver> _logger;

    public InboxAggregateResolver(
        IInboxAggregateStore store,
        IPluginDispatcher dispatcher,
        IInboxClassificationService classification,
        IOptions<InboxAggregateResolverOptions> opts,
        ILogger<InboxAggregateResolver> logger)
    {
        _store = store;
        _dispatcher = dispatcher;
        _classification = classification;
        _opts = opts.Value;
        _logger = logger;
    }

    public async Task<InboxAggregate?> ResolveAsync(
        string aggregateKey, ScopeContext scope, RemoteSnapshot? hint = null, CancellationToken ct = default)
    {
        // 1) If we already have it locally and it's not stale, return.
        InboxAggregate? local = await _store.GetByKeyAsync(scope.TenantId, aggregateKey, ct).ConfigureAwait(false);
        if (local is not null)
        {
            // Without a user id there is no one to fetch as, so a stale local row is returned
            // unchanged.
            if (HasUserCreds(scope) && IsStale(local))
            {
                try
                {
                    RemoteSnapshot? fresher = await _dispatcher.RequestAsync<FetchAggregateCommand, RemoteSnapshot?>(
                        new FetchAggregateCommand(aggregateKey, scope), ct).ConfigureAwait(false);
                    // Never store an older snapshot over a newer one (evidence ordering —
                    // a slow refetch captured before a write must not roll the tile back
                    // after that write's event already refreshed it).
                    if (fresher is not null && IsNewer(fresher, local.Remote))
                    {
                        await _store.UpdateSnapshotAsync(scope.TenantId, aggregateKey, fresher, ct).ConfigureAwait(false);
                        // The store write comes before the in-memory update, so the returned
                        // object never shows a snapshot the store lacks.
                        local.ApplyHydration(fresher);
                        // Tags are reclassified only when the snapshot was actually replaced; an
                        // older refetch leaves both snapshot and tags alone.
                        await ClassifyAndPersistAsync(scope.TenantId, aggregateKey, fresher, ct).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // A failed refresh still yields the cached row; staleness is not worth failing
                    // the resolve over.
                    _logger.LogWarning(ex,
                        "Staleness re-fetch failed for {AggregateKey} ({ExceptionType}); returning local as-is",
                        aggregateKey, ex.GetType().Name);
                }
            }
            return local;
        }

        // 2) New row. Hydrate from the remote system before projecting, so the
        //    user never sees a bare reference.
        if (HasUserCreds(scope))
        {
            try
            {
                RemoteSnapshot? fresh = await _dispatcher.RequestAsync<FetchAggregateCommand, RemoteSnapshot?>(
                    new FetchAggregateCommand(aggregateKey, scope), ct).ConfigureAwait(false);
                if (fresh is not null)
                {
                    // GetOrCreateAsync may return a row another writer created meanwhile; the
                    // factory only runs if none exists.
                    InboxAggregate created = await _store.GetOrCreateAsync(
                        scope.TenantId, aggregateKey, _ => Task.FromResult(fresh), ct).ConfigureAwait(false);
                    // Same ordering invariant on the create path: an event landing
                    // between the fetch and the create already wrote its projection —
                    // the fetched hydration predates it and must not overwrite it.
                    if (IsNewer(fresh, created.Remote))
                    {
                        await _store.UpdateSnapshotAsync(scope.TenantId, aggregateKey, fresh, ct).ConfigureAwait(false);
                        created.ApplyHydration(fresh);
                    }
                    // Classification runs on the fetched snapshot even when it lost the freshness
                    // check and was not stored.
                    await ClassifyAndPersistAsync(scope.TenantId, aggregateKey, fresh, ct).ConfigureAwait(false);
                    return created;
                }
            }
            catch (Exception ex)
            {
                // Any fetch failure, including a null result path being skipped, lets the hint act
                // as the fallback below.
                _logger.LogWarning(ex,
                    "Remote fetch failed for {AggregateKey} ({ExceptionType}); falling through to hint",
                    aggregateKey, ex.GetType().Name);
            }
        }

        // 3) Hint fallback: producer had data but no fetcher in scope (or fetch failed).
        if (hint is not null)
        {
            // The hint is used as stored, without a freshness comparison, so an existing row keeps
            // its own snapshot here.
            InboxAggregate created = await _store.GetOrCreateAsync(
                scope.TenantId, aggregateKey, _ => Task.FromResult(hint), ct).ConfigureAwait(false);
            await ClassifyAndPersistAsync(scope.TenantId, aggregateKey, hint, ct).ConfigureAwait(false);
            return created;
        }

        // 4) No hydration available; the caller decides how to persist the row.
        return null;
    }

    private async Task ClassifyAndPersistAsync(
        string tenantId, string aggregateKey, RemoteSnapshot snapshot, CancellationToken ct)
    {
        // Rows without content JSON keep their current tags; there is nothing to classify.
        if (snapshot.ContentJson is null) return;

        try
        {
            IReadOnlyList<string> tags = _classification.Classify(snapshot.Source, snapshot.ContentJson);
            // An empty classification never clears existing tags; only a non-empty result
            // overwrites them.
            if (tags.Count == 0) return;
            await _store.UpdateCanonicalTagsAsync(tenantId, aggregateKey, tags.ToArray(), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Classification is enrichment. Never fail hydration because a
            // classifier threw.
            _logger.LogWarning(ex,
                "Inbox classification failed for {AggregateKey} (source {Source}); leaving canonical_tags as-is",
                aggregateKey, snapshot.Source);
        }
    }

    private bool IsStale(InboxAggregate local)
    {
        // Rows without a remote timestamp are never refetched by the staleness check.
        if (local.Remote.RemoteUpdatedAt is null) return false;  // no remote timestamp — never stale
        TimeSpan age = DateTime.UtcNow - local.Remote.RemoteUpdatedAt.Value;
        // Strictly greater than: with the default 900, a snapshot exactly 15 minutes old is still
        // fresh.
        return age.TotalSeconds > _opts.DefaultStalenessSeconds;
    }

    private static bool HasUserCreds(ScopeContext scope) => !string.IsNullOrEmpty(scope.UserId);
    private static bool IsNewer(RemoteSnapshot fresh, RemoteSnapshot existing) =>
        RemoteSnapshotFreshness.IsNewer(fresh, existing);
}
