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

/// <summary>
/// A container for replay-eligible items, as shown in the target selector. A
/// container is anything the operator picks to browse into – a
/// calendar, a topic, a sheet, an entity type.
/// </summary>
public record ReplayContainerInfo(
    string Id,
    string Name,
    string? Description = null,
    int ItemCount = 0);

/// <summary>
/// A page of a container's items. <paramref name="NextCursor"/> is null when
/// the page is the last one. The cursor is opaque to the platform – the
/// provider decides what it encodes.
/// </summary>
public record ReplayItemsPage(
    IReadOnlyList<ReplayItemInfo> Items,
    string? NextCursor);

/// <summary>
/// One replay-eligible item, as shown in the "latest N" browser.
/// </summary>
public record ReplayItemInfo(
    string Id,
    string Label,
    DateTimeOffset UpdatedAt,
    string? ProviderStatus = null);

/// <summary>Outcome of replaying one item to the tenant destination.</summary>
public record ReplayItemResult(
    bool Ok,
    string Status,
    string? Detail = null);

/// <summary>
/// A progress tick for a replay run: a per-item outcome
/// ( <paramref name="ItemLabel"/> / <paramref name="ItemStatus"/> / <paramref name="ItemDetail"/> )
/// and/or a live message ( <paramref name="Message"/> ).
/// </summary>
public record ReplayProgress(
    /// <summary>Stringified item id / commit sha / message id / file id rendered in the run log.</summary>
    string? ItemLabel = null,
    /// <summary>Per-item outcome category (e.g. <c>replayed</c>, <c>skipped</c>, <c>failed</c>).</summary>
    string? ItemStatus = null,
    /// <summary>Human detail paired with the status (e.g. the reason a row was skipped).</summary>
    string? ItemDetail = null,
    /// <summary>Fraction complete in [0, 1] , optional; lets a UI bar advance independently of message counts.</summary>
    double? Fraction = null,
    /// <summary>Progress phase, e.g. "discovery", "collecting", "writing", "complete", "failed".</summary>
    string? Phase = null,
    /// <summary>
    /// Live, mid-process detail. Independent of the per-item channel above.
    /// </summary>
    string? Message = null);
