namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// A plugin that can replay its items to the tenant destination: it lists
/// containers, pages through a container's items and replays single items.
/// </summary>
public interface IPluginReplaySource
{
    /// <summary>
    /// PluginKey identifies the source; the label properties only name containers and items for
    /// display.
    /// </summary>
    string PluginKey { get; }
    string DisplayName { get; }
    string ContainerLabel { get; }
    string ItemLabel { get; }

    /// <summary>
    /// Results are scoped to the caller's ScopeContext, so containers from another tenant or user
    /// must not appear.
    /// </summary>
    Task<IReadOnlyList<ReplayContainerInfo>> ListContainersAsync(ScopeContext scope, CancellationToken ct = default);

    /// <summary>
    /// Pass null as cursor for the first page, then each returned NextCursor until it comes back
    /// null; the cursor string is only meaningful to this provider.
    /// </summary>
    Task<ReplayItemsPage> ListItemsAsync(ScopeContext scope, string containerId, string? cursor, CancellationToken ct = default);

    /// <summary>
    /// Progress is optional; implementations must tolerate null and report per-item outcomes or
    /// live messages through it when given.
    /// </summary>
    Task<ReplayItemResult> ReplayItemAsync(ScopeContext scope, string containerId, string itemId, IProgress<ReplayProgress>? progress = null, CancellationToken ct = default);
}
