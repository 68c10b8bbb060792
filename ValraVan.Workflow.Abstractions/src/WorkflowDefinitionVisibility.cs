namespace ValraVan.Workflow.Abstractions;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Tenant-overlay definition visibility (Stage 27; INVARIANTS I27.1,
/// I27.3, I27.4). A tenant sees its own latest version of a key AND the
/// platform's latest version of that key: a tenant definition with the
/// same key supersedes the platform one. The returned version is
/// immutable, so a running case keeps the version it bound at start even
/// after the overlay changes (I27.3).
/// </summary>
public static class WorkflowDefinitionVisibility
{
    /// <summary>
    /// The visible version of one definition key for a tenant: the
    /// tenant's own latest version if present, otherwise the platform's
    /// latest version; <c>null</c> when neither scope defines the key
    /// (I27.1, I27.4). A platform caller sees only the platform scope.
    /// </summary>
    public static async Task<ScopedWorkflowDefinition?> GetVisibleAsync(
        this IWorkflowDefinitionStore store,
        string tenantId,
        string key,
        CancellationToken ct = default)
    {
        // A null store throws, while blank ids below return an empty result instead of throwing.
        ArgumentNullException.ThrowIfNull(store);

        if (string.IsNullOrWhiteSpace(tenantId) || string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var mine = await store.GetLatestAsync(tenantId, key, ct).ConfigureAwait(false);

        // The platform scope is read only for a tenant caller; a platform caller's own lookup
        // already is the platform scope, so a second read would report it as overriding itself.
        var fromPlatform = IsPlatformTenant(tenantId)
            ? null
            : await store.GetLatestAsync(WorkflowScope.Platform, key, ct).ConfigureAwait(false);

        // Tenant first: when both scopes define the key, the platform version is still fetched
        // only to set ShadowedByTenantVersion.
        var chosen = mine ?? fromPlatform;
        if (chosen is null)
        {
            return null;
        }

        // IsPlatform is true exactly when the tenant has no version of its own, and
        // ShadowedByTenantVersion is true only when both scopes define the key.
        return new ScopedWorkflowDefinition(
            chosen,
            IsPlatform: mine == null,
            ShadowedByTenantVersion: mine != null && fromPlatform != null);
    }

    /// <summary>
    /// Every definition key visible to a tenant: its own latest versions
    /// plus platform keys it does not override, each at its visible
    /// version. A platform caller sees exactly its own latest set.
    /// </summary>
    public static async Task<IReadOnlyList<ScopedWorkflowDefinition>> ListVisibleAsync(
        this IWorkflowDefinitionStore store,
        string tenantId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(store);

        if (string.IsNullOrWhiteSpace(tenantId))
        {
            return Array.Empty<ScopedWorkflowDefinition>();
        }

        var mine = await store.GetActiveAsync(tenantId, ct).ConfigureAwait(false);
        var fromPlatform = IsPlatformTenant(tenantId)
            ? (IReadOnlyList<WorkflowDefinitionVersion>)Array.Empty<WorkflowDefinitionVersion>()
            : await store.GetActiveAsync(WorkflowScope.Platform, ct).ConfigureAwait(false);

        // Keys compare ordinally, so keys differing only by case are distinct and do not override
        // each other.
        var mineKeys = mine.Select(v => v.Definition.Key).ToHashSet(StringComparer.Ordinal);
        var platformKeys = fromPlatform.Select(v => v.Definition.Key).ToHashSet(StringComparer.Ordinal);

        var visible = new List<ScopedWorkflowDefinition>();
        // Tenant entries come first, then the platform keys it does not override, so each key
        // appears at most once if each scope's active set has unique keys.
        visible.AddRange(mine.Select(v => new ScopedWorkflowDefinition(
            v, IsPlatform: false, ShadowedByTenantVersion: platformKeys.Contains(v.Definition.Key))));
        visible.AddRange(fromPlatform
            .Where(v => !mineKeys.Contains(v.Definition.Key))
            .Select(v => new ScopedWorkflowDefinition(v, IsPlatform: true, ShadowedByTenantVersion: false)));

        return visible.AsReadOnly();
    }

    /// <summary>
    /// Ordinal match: a tenant id differing only by case from the platform scope is treated as an
    /// ordinary tenant.
    /// </summary>
    private static bool IsPlatformTenant(string tenantId)
        => string.Equals(tenantId, WorkflowScope.Platform, StringComparison.Ordinal);
}
