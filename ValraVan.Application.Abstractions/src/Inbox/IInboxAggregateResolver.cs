using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Thread-tail query seam (change 14, design §7.4 — absorbed from ADDITION-PLAN.md's dropped
/// "inbox-aggregate grain" entry). Resolves an <c>Aggregate:&lt;slug&gt;:&lt;guid&gt;</c> key to
/// the canonical grey-column object at its current version, for the
/// <c>GetCursorPaginatedListQuery</c> tail. Optional by query kind (§7.4's resolver-absence
/// rule): host ships <c>HttpRemoteAggregateResolver</c> (Infrastructure); resolvers that need
/// their own service (plugin handles with fancier reads — §7.4 footnote) ship their own
/// implementation, dispatched via <c>source</c>/<c>aggregateType</c>.
/// </summary>
public interface IInboxAggregateResolver
{
    /// <summary>
    /// Resolves a "thread tail" live at <paramref name="aggregateKey"/>. Returns null when
    /// the resolver has no owned reader for this key (cross-plugin / foreign source) or the
    /// underlying record is gone — null is RULE-3's "the grey column is continuity, not a
    /// promise of the underlying object" (a surprise-only heartbeat emission for such a
    /// thread already rendered every field it had).
    /// </summary>
    Task<InboxAggregate?> ResolveAsync(string aggregateKey, ScopeContext scope, RemoteSnapshot? hint = null, CancellationToken ct = default);
}
