namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// Optional extension: a scheme store that is scoped by tenant.
/// Separate from <see cref="ILifecycleSchemeStore"/>.
/// </summary>
public interface ITenantScopedLifecycleSchemeStore
{
    /// <summary>Fetch {schemeId, version} within the supplied
    /// <paramref name="tenantId"/>.</summary>
    Task<LifecycleScheme?> GetForTenantAsync(string tenantId, string schemeId, int version, CancellationToken ct = default);

    /// <summary>Fetch the latest version of <paramref name="schemeId"/>
    /// within the supplied <paramref name="tenantId"/>.</summary>
    Task<LifecycleScheme?> GetLatestForTenantAsync(string tenantId, string schemeId, CancellationToken ct = default);

    /// <summary>Save <paramref name="scheme"/> under the supplied
    /// <paramref name="tenantId"/>.</summary>
    Task SaveForTenantAsync(string tenantId, LifecycleScheme scheme, CancellationToken ct = default);
}
