using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// Provides the default focus slug for a given user scope.
/// Shared across MCP and Chat applications via the central ValraVan.Bootstrap.
///
/// Application.Abstractions because the consumer (a request handler that
/// materializes a fresh user's default snapshot) must depend only on this
/// contract -- never on the concrete DefaultFocusProvider in UnifiedSoldaLiaServices.
/// </summary>
public interface IDefaultFocusProvider
{
    /// <summary>
    /// Gets the storage slug for the default focus based on tenant context.
    /// Returns slugs with _default suffix for TenantPrivate, _tenant for TenantPublic,
    /// _sb_{sandboxId} for Sandbox, or _direct for DirectUser context.
    /// </summary>
    /// <param name="scope">The user scope containing tenant context</param>
    /// <returns>The storage slug key (with _default suffix based on tenant type)</returns>
    string GetStorageSlug(ScopeContext scope);

    /// <summary>
    /// Writes an empty default focus snapshot for the scope into the focus
    /// coherence store IF no focus state already exists (DEF-2). Idempotent
    /// and cheap when state already exists. Called once per request by
    /// RequestScopeBehavior when the request carries the default focus hint
    /// and the chain was unowned — on a fresh deployment the first such
    /// request materializes it. This converts the relationship in which a user's actual
    /// own focus is a NORMAL FACT typed once at declaration (a single
    /// 40-character signature) and the default focus, while having a named
    /// _default.focus suffix, is created on demand on first reference (with the
    /// nav menu's _default.menu the anti-precedent: provider-resolved at
    /// request time, never written at seed) instead of being seeded as a
    /// relationship that never changes after declaration.
    /// </summary>
    /// <param name="scope">The user scope for which to materialize the default focus.</param>
    /// <param name="cancellationToken">Token to cancel the write.</param>
    /// <returns>A task that completes once the default focus exists in the store.</returns>
    Task MaterializeAsync(ScopeContext scope, CancellationToken cancellationToken = default);
}
