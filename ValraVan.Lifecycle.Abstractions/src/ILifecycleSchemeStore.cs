/*
 * Declares asynchronous scheme lookup by id and version or by latest version, both possibly null,
 * plus saving.
 */
namespace ValraVan.Lifecycle.Abstractions;

public interface ILifecycleSchemeStore
{
    Task<LifecycleScheme?> GetAsync(string schemeId, int version, CancellationToken ct = default);

    Task<LifecycleScheme?> GetLatestAsync(string schemeId, CancellationToken ct = default);

    Task SaveAsync(LifecycleScheme scheme, CancellationToken ct = default);
}
