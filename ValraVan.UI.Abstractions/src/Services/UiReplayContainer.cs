using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// A single replay target (a folder scan or an archive) together with the
/// metadata a UI wants to display in a picker.
/// </summary>
public sealed record UiReplayContainer(
    string Id,
    string Label,
    int? KnownItemCount);

/// <summary>
/// One WorkItem found inside a container (listing, not yet content).
/// </summary>
public sealed record UiReplayItem(
    string Id,
    string Title,
    string Subtitle);

/// <summary>
/// One page of items. Pagination is part of the contract: the cursor
/// points to the next page, if any.
/// </summary>
public sealed record UiReplayItemsPage(
    IReadOnlyList<UiReplayItem> Items,
    string? NextCursor,
    int? TotalCount);

/// <summary>
/// Coarse progress of an ongoing replay step.
/// </summary>
public sealed record UiReplayStatus(
    string Stage,
    int? Done = null,
    int? Total = null,
    string? CurrentItem = null,
    string? Message = null);

/// <summary>
/// Outcome of importing one replay container: counts of imported, failed and skipped items, plus
/// error messages. Nothing here ties Errors.Count to Failed, so read each on its own.
/// </summary>
public sealed record UiReplayContainerResult(
    int Imported,
    int Failed,
    int Skipped,
    IReadOnlyList<string> Errors);
