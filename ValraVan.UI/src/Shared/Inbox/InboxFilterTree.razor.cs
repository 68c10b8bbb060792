using System.Collections.Concurrent;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Shared.Inbox;

/// <summary>
/// Inbox folder navigation — the filter tree (source &gt; kind &gt; subtype, each with a row count)
/// plus the user's SAVED VIEWS. The tree and the views both show "how many match", so they belong
/// in the same panel: clicking a node filters the list by route, clicking a view opens its rule
/// scoped to its source. Counts are the honest all-time number only — never windowed.
/// </summary>
[Authorize]
public partial class InboxFilterTree : ComponentBase
{
    [Parameter] public string? Source { get; set; }
    [Parameter] public string? Kind { get; set; }
    [Parameter] public string? Subtype { get; set; }
    [Parameter] public EventCallback<(string? source, string? kind, string? subtype)> OnSelect { get; set; }

    /// <summary>Highlight the open saved view — not the route node, which is null while a view is open.</summary>
    [Parameter] public string? ActiveViewName { get; set; }

    [Inject] private ILogger<InboxFilterTree> Logger { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IUiInboxRuleService RuleService { get; set; } = null!;
    [Inject] private IUiInboxService InboxService { get; set; } = null!;

    private IReadOnlyList<UiInboxRule> _views = [];
    private readonly Dictionary<Guid, int> _viewCounts = [];
    private IReadOnlyList<UiInboxFilterTreeNode> _nodes = [];
    private readonly HashSet<string> _expanded = new(StringComparer.OrdinalIgnoreCase);
    private bool _loading = true;
    private int _total;

    /// <summary>Saved views belong in the tree as peers of the folders: chosen from the top level
    /// when they span sources, otherwise grouped under the source they are scoped to.</summary>
    private IEnumerable<UiInboxRule> ViewsFor(string? source)
    {
        if (source is not null)
            return _views.Where(v => string.Equals(SourceOf(v), source, StringComparison.OrdinalIgnoreCase));

        // Top-level = no fixed source; sourceless views and views scoped to a source the user no
        // longer has are both safe to surface here.
        return _views.Where(v =>
        {
            var s = SourceOf(v);
            // A view whose source has no node in the current tree is listed at the top level, so
            // it stays reachable.
            return s is null || !_nodes.Any(n => string.Equals(n.Source, s, StringComparison.OrdinalIgnoreCase));
        });
    }

    /// <summary>The source tab to highlight for the active view — the tab strip must follow the
    /// view, because a saved view's source is its primary routing signal.</summary>
    private string? ActiveViewSource
        => !string.IsNullOrEmpty(ActiveViewName)
            ? _views.Where(v => string.Equals(v.Name, ActiveViewName, StringComparison.Ordinal))
                    .Select(SourceOf)
                    .FirstOrDefault()
            : null;

    /// <summary>
    /// The view name is escaped because it is free text placed in the query string.
    /// </summary>
    private void OpenView(UiInboxRule view)
        => Nav.NavigateTo("/inbox?view=" + Uri.EscapeDataString(view.Name));

    private static string? SourceOf(UiInboxRule view) => InboxViewPlacement.SourceOf(view.ViewFilter);

    /// <summary>
    /// No entry shows an empty cell (not yet counted, or the count threw). A negative count shows
    /// "!". Otherwise the invariant culture is used, so 1234 renders as "1234" with no group
    /// separator.
    /// </summary>
    private string CountOf(UiInboxRule view)
        => _viewCounts.TryGetValue(view.Id, out var n) ? (n >= 0 ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : "!") : "";

    private string ViewTitle(UiInboxRule view)
    {
        var what = view.ViewFilter?.Describe() ?? "all";
        // The "could not be counted" note appears only when a count exists and is negative. A
        // missing entry gets the plain title.
        if (!_viewCounts.TryGetValue(view.Id, out var n) || n >= 0) return $"{view.Name} — {what}";
        return $"{view.Name} — {what} (could not be counted; open it for the reason)";
    }

    private async Task LoadViewsAsync()
    {
        try
        {
            var rules = await RuleService.ListAsync();
            // Only enabled rules whose type is exactly "View" (ordinal, case-sensitive) are kept.
            // Names are sorted ignoring case.
            _views = rules
                .Where(r => string.Equals(r.RuleType, "View", StringComparison.Ordinal) && r.Enabled)
                .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Show the views' sources — otherwise a view scoped to a source with no folders
            // (e.g. "consumer returns" when no consumer-return item exists yet) is unreachable.
            foreach (var source in _views.Select(SourceOf).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase))
                _expanded.Add(source);

            // Cleared before refilling so views removed since the last load do not keep an old
            // count.
            _viewCounts.Clear();
            foreach (var view in _views)
            {
                // One-sided: no source window, so "View: New items" matches "New items" exactly.
                // Honest: a view whose spec cannot be evaluated reports -1, never a guessed zero.
                try { _viewCounts[view.Id] = await RuleService.CountMatchesAsync(view.ViewFilter); }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Could not count view {View}", view.Name);
                }
                // Stream each count as it lands — counts run one after another, and the rows must
                // not flash "…" while the last one is still pending.
                StateHasChanged();
            }
        }
        catch (Exception ex)
        {
            // The views row is secondary navigation; a failure here must not hide the source tree.
            Logger.LogWarning(ex, "Could not load saved views for the folder tree");
        }
    }

    /// <summary>
    /// The NUL separator keeps kind keys apart from plain source keys in the same case-insensitive
    /// set, e.g. source "Mail" with kind "Order" becomes "Mail\0Order", which can never equal a
    /// source name.
    /// </summary>
    private static string KindKey(string source, string kind) => source + "\0" + kind;

    protected override async Task OnInitializedAsync()
    {
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Also disables the refresh button, so a second reload cannot start while one is running.
        _loading = true;
        try
        {
            // Status-agnostic count: the sidebar folders answer "what do I have", not "what needs
            // doing" — resolved items must stay reachable or they become unfindable.
            var nodes = await InboxService.GetFilterTreeAsync();
            _nodes = nodes;
            // The "All sources" total is the sum of the source counts. An empty tree gives 0.
            _total = nodes.Sum(n => n.Count);
            // Views load after _nodes is set, because ViewsFor(null) checks _nodes to decide
            // whether a scoped view falls back to the top level.
            await LoadViewsAsync();
        }
        catch (Exception ex)
        {
            // Secondary navigation — a fetch failure leaves the list fully usable.
            Logger.LogWarning(ex, "Failed to load inbox filter tree; folder nav hidden");
            // Reset so the "No items yet" message shows once _loading drops, instead of stale
            // folders.
            _nodes = [];
            _total = 0;
        }
        finally { _loading = false; }
    }

    private Task SelectAll() => OnSelect.InvokeAsync((null, null, null));

    private Task SelectSource(string source)
    {
        // HashSet.Add reports insertion — an already-expanded source collapses on the second click.
        if (!_expanded.Add(source)) _expanded.Remove(source);
        return OnSelect.InvokeAsync((source, null, null));
    }

    private Task SelectKind(string source, string kind)
    {
        // Selecting a kind also opens its source, so the row stays visible after the click.
        _expanded.Add(source);
        var key = KindKey(source, kind);
        // The second click on the same kind collapses its subtypes, the same way SelectSource
        // toggles.
        if (!_expanded.Add(key)) _expanded.Remove(key);
        return OnSelect.InvokeAsync((source, kind, null));
    }

    private Task SelectSubtype(string source, string kind, string subtype)
    {
        // Selecting a subtype only opens its ancestors and never collapses them, so the chosen row
        // stays visible.
        _expanded.Add(source);
        _expanded.Add(KindKey(source, kind));
        return OnSelect.InvokeAsync((source, kind, subtype));
    }
}
