namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// Plugin replay datasource + container re-run. Tenant comes from UiScopeResolver
/// inside the implementation; no tenant parameters here.
/// </summary>
public interface IUiReplayService
{
    /// <summary>Plugins with at least one container.</summary>
    Task<IReadOnlyList<UiReplayPlugin>> ListPluginsAsync(CancellationToken ct = default);

    /// <summary>Containers for a plugin.</summary>
    Task<IReadOnlyList<UiReplayContainer>> ListContainersAsync(string pluginKey, CancellationToken ct = default);

    /// <summary>Items for a container (idempotency key), cursor-paged; a null cursor reads the first page.</summary>
    Task<UiReplayItemsPage> ListItemsAsync(string pluginKey, string containerId, string? cursor = null, CancellationToken ct = default);

    /// <summary>Re-runs every item of a container.</summary>
    Task<UiReplayContainerResult> ReplayContainerAsync(
        string pluginKey,
        string containerId,
        IProgress<UiReplayStatus>? progress = null,
        CancellationToken ct = default);
}
