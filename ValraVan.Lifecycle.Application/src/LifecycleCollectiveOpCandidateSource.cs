/*
 * Turns a lifecycle action into the tenant's collective-operation candidates. It resolves the
 * action's scheme (the pinned version if given, otherwise the latest), asks the inner source for
 * that scheme's entities, and maps each one to a member with its status and predicate context. A
 * non-lifecycle action, an absent inner source or an unknown scheme each yield an empty list
 * rather than an error.
 */
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Lifecycle.Application;

/// <summary>A <see cref="ICollectiveOpCandidateSource"/> for the
/// lifecycle action domain. Sources candidates from an <see cref="ILifecycleCandidateSource"/>
/// (the entity query layer) for the action's scheme.</summary>
public sealed class LifecycleCollectiveOpCandidateSource : ICollectiveOpCandidateSource
{
    private readonly ILifecycleSchemeStore schemes;
    private readonly ILifecycleCandidateSource? inner;

    public LifecycleCollectiveOpCandidateSource(
        ILifecycleSchemeStore schemes, ILifecycleCandidateSource? inner = null)
    {
        this.schemes = schemes;
        this.inner = inner;
    }

    public async Task<IReadOnlyList<CollectiveOpCandidate>> GetCandidatesAsync(
        ActionRef action, string tenantId, CancellationToken ct = default)
    {
        if (action is not LifecycleActionRef r)
        {
            return Array.Empty<CollectiveOpCandidate>();
        }
        if (this.inner is null)
        {
            return Array.Empty<CollectiveOpCandidate>();
        }
        // This matches the version rule in LifecycleActionDriver.ResolveSchemeAsync, so candidates
        // and the later apply step see the same scheme.
        var scheme = r.SchemeVersion is { } v
            ? await this.schemes.GetAsync(r.SchemeId, v, ct).ConfigureAwait(false)
            : await this.schemes.GetLatestAsync(r.SchemeId, ct).ConfigureAwait(false);
        if (scheme is null)
        {
            return Array.Empty<CollectiveOpCandidate>();
        }

        var candidates = await this.inner
            .GetCandidatesAsync(scheme, tenantId, ct).ConfigureAwait(false);
        // The entity fields map one-to-one onto MemberRef, which LifecycleActionDriver.ToEntityRef
        // reverses when it reads a member's state.
        return candidates.Select(c => new CollectiveOpCandidate(
                new MemberRef(c.Entity.AdapterKey, c.Entity.EntityType, c.Entity.EntityId, c.Entity.TenantId),
                c.Status,
                c.ToPredicateContext()))
            .ToList();
    }
}
