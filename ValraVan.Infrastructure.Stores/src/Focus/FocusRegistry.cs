using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Plugin.Abstractions;
using StackExchange.Redis;

namespace ValraVan.Infrastructure.Focus;

/// <summary>
/// Redis-backed <see cref="IFocusRegistry"/>.
///
/// Shape: Redis set per tenant — <c>focus:{tenantId}:known</c>.
/// <list type="bullet">
///   <item><description><c>SADD</c> adds a slug to the tenant's set.</description></item>
///   <item><description><c>SISMEMBER</c> answers the visibility check in O(1) — the set is
///   tiny even for large tenants, it stores names not versions.</description></item>
/// </list>
///
/// <para>
/// Scoped by tenant only (see <c>FocusKeys.TenantIndex</c> for the rationale). Tenant wins:
/// a slug visible to ours is a slug we can use, so a check scoped by tenant alone is
/// the most permissive correct answer; a check scoped by tenant + user would return
/// false-not-found for any caller whose storage key differs from the registrant's.
/// </para>
///
/// <para>
/// <b>Reserved-slug guard.</b> <see cref="ValraVan.Application.Abstractions.Focus.ReservedFocusSlugs"/>
/// holds slugs the protocol itself owns (<c>_default:*</c>). <see cref="RegisterAsync"/>
/// refuses anything that would collide with that namespace, so a user cannot register
/// a slug the framework reserved for itself.
/// </para>
/// </summary>
public sealed class FocusRegistry : IFocusRegistry
{
    private readonly IConnectionMultiplexer _redis;
    private readonly IDefaultFocusProvider _defaultFocusProvider;

    public FocusRegistry(IConnectionMultiplexer redis, IDefaultFocusProvider defaultFocusProvider)
    {
        _redis = redis ?? throw new ArgumentNullException(nameof(redis));
        _defaultFocusProvider =
            defaultFocusProvider ?? throw new ArgumentNullException(nameof(defaultFocusProvider));
    }

    public async Task RegisterAsync(
        string slug,
        ScopeContext scope,
        CancellationToken cancellationToken = default)
    {
        // The reserved check runs before the tenant check, so a reserved slug is refused even when
        // the scope has no tenant.
        if (ReservedFocusSlugs.IsReserved(slug))
        {
            throw new ArgumentException(
                $"Slug '{slug}' is in the reserved namespace and cannot be registered by a user.",
                nameof(slug));
        }

        // Validates the tenant before the key is built, so no set is ever created under an empty
        // tenant segment.
        ArgumentException.ThrowIfNullOrWhiteSpace(scope.TenantId);

        var db = _redis.GetDatabase();
        // SADD is idempotent: registering the same slug twice leaves a single member and does not
        // throw.
        await db.SetAddAsync(
            FocusKeys.TenantIndex(scope.TenantId),
            slug);
    }

    public async Task<bool> IsVisibleTo(
        string slug,
        ScopeContext scope,
        CancellationToken cancellationToken = default)
    {
        // An empty slug or tenant reads as not visible instead of throwing, so callers can probe
        // with any scope.
        if (string.IsNullOrEmpty(slug) || string.IsNullOrEmpty(scope.TenantId))
        {
            return false;
        }

        var db = _redis.GetDatabase();
        var inTenantIndex = await db.SetContainsAsync(
            FocusKeys.TenantIndex(scope.TenantId),
            slug);
        // Set membership is checked first, so a reserved slug that was never added to the tenant's
        // set is never visible, even if it is this caller's own probe.
        if (!inTenantIndex)
        {
            return false;
        }

        // The reserved probe is *registry* state, not a storage row, so a Postgres
        // `exists` cannot see it. Consult the very `IDefaultFocusProvider` the probe
        // reads — repeating this protocol's own derivation here would secondguess the
        // provider and drift the moment its derivation changes. Only *this protocol's*
        // own probe is registration-backed; any other `_default:*` is still storage.
        if (slug.StartsWith("_default:", StringComparison.Ordinal))
        {
            // Here the provider is called without a guard, so if it throws, IsVisibleTo throws
            // too, unlike GetVisibleSlugs.
            var own = _defaultFocusProvider.GetStorageSlug(scope);
            return slug.Equals(own, StringComparison.Ordinal);
        }
        return true;
    }

    public async Task<IReadOnlyList<string>> GetVisibleSlugs(
        ScopeContext scope,
        CancellationToken cancellationToken = default)
    {
        // No tenant yields an empty list, mirroring the false answer IsVisibleTo gives.
        if (string.IsNullOrEmpty(scope.TenantId))
        {
            return Array.Empty<string>();
        }

        var db = _redis.GetDatabase();
        var all = await db.SetMembersAsync(FocusKeys.TenantIndex(scope.TenantId));

        // Ask the provider, don't repeat its derivation: repeating it would drift the
        // moment it changes. If the provider cannot derive a slug, no reserved probe
        // is ours; skip those rather than let the failure hide every *real* focus in the set.
        string? ownDefault = null;
        // If this throws, ownDefault stays null and every "_default:" member is filtered out,
        // while non-reserved slugs still pass.
        try { ownDefault = _defaultFocusProvider.GetStorageSlug(scope); }
        catch { /* no user → none of the provider's, but real foci still flow */ }

        // Example: with a set of {"a", "_default:x", "_default:y"} and an own slug of
        // "_default:x", the result is ["a", "_default:x"]. The order follows SMEMBERS and is not
        // guaranteed.
        return all
            .Select(v => (string?)v)
            .Where(slug => !slug!.StartsWith("_default:", StringComparison.Ordinal)
                           || (ownDefault is not null && slug.Equals(ownDefault, StringComparison.Ordinal)))
            .ToList()!;
    }
}
