namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// One page of selectable items inside a plugin container. For Gmail this
/// is a label; for a file plugin it's a directory.
/// </summary>
public sealed record ReplayContainerInfo(
    string Id,
    string Label,
    int? KnownItemCount = null);

/// <summary>
/// A single item inside a container page — Gmail message, file, etc. The
/// worker resolves the item to a canonical <see cref="AggregateKey"/> via
/// <see cref="ISourcePluginReplayer.ResolveAggregateKeyAsync"/> before
/// replaying, so this DTO doesn't need to carry tenancy.
/// </summary>
public sealed record ReplayItemInfo(
    string Id,
    string Title,
    string? Subtitle = null);

/// <summary>Cursor-paginated page of items.</summary>
public sealed record ReplayItemsPage(
    IReadOnlyList<ReplayItemInfo> Items,
    string? NextCursor,
    int? TotalCount = null);

/// <summary>Best-effort progress marker — UIs surface whatever's populated.</summary>
public sealed record ReplayProgress(
    string Stage,
    int? Done = null,
    int? Total = null,
    string? Message = null);

/// <summary>Result of a single item replay (synchronous flavour).</summary>
public sealed record ReplayItemResult(
    bool Success,
    string? AggregateKey = null,
    string? Error = null,
    int ChildEventsAttached = 0);
