/*
 * Renders the signed-in user's inbox as a list-detail page. The left side has count chips, filter
 * and search controls, a paged item list and checkbox bulk actions; the right side is a detail
 * pane with overview, timeline, knowledge and audit tabs. Startup resolves the user and tenant,
 * loads the saved view rules, folds the query string into flat filter fields, and then fetches
 * stats and the first page; every later list fetch rebuilds a UiInboxFilter from those fields.
 * Selecting a row re-reads the item and loads its timeline, audit log, related items and
 * aggregate, and each load drops its reply if the selection moved meanwhile. A ten-second timer
 * re-reads the counts and re-fetches the list only when a count changed.
 */
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Shared;
using ValraVan.UI.Components.Shared.Inbox;
using ValraVan.UI.Kit;
using ValraVan.Inbox.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Inbox list-detail surface for durable, triageable user work — thin presentation over
/// <c>IUiInboxService</c> and the inbox lifecycle operations: a filtered, paged list with
/// bulk actions, and a detail pane with timeline, audit log and related items.
/// </summary>
[Authorize]
[Route("/inbox")]
public class Inbox : ComponentBase, IAsyncDisposable
{
    [Inject] private ValraVan.UI.Abstractions.Services.IUiAuditService AuditService { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private ILogger<Inbox> Logger { get; set; } = null!;
    /// <summary>
    /// Identity is the first source for user and tenant in ResolveScopeFields and also feeds Who,
    /// which turns the caller's own actor id into their name; AuthStateProvider is consulted only
    /// when Identity has no authenticated tenant.
    /// </summary>
    [Inject] private IIdentityContext Identity { get; set; } = null!;
    /// <summary>
    /// Lifecycle operations are keyed by aggregate key, not item id: bulk ack, defer and resolve
    /// pass AggregateKey, and GetAggregateAsync supplies the aggregate that decides whether
    /// lifecycle buttons appear in the detail header.
    /// </summary>
    [Inject] private ValraVan.UI.Abstractions.Services.IUiInboxLifecycleService Lifecycle { get; set; } = null!;
    [Inject] private IUiInboxAgentPovService AgentPov { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IUiInboxRuleService RuleService { get; set; } = null!;
    /// <summary>
    /// Every InboxService call here passes _userId and _tenantId, and each caller returns early
    /// while either is null, so an unresolved caller sees no items and no counts rather than an
    /// error.
    /// </summary>
    [Inject] private IUiInboxService InboxService { get; set; } = null!;

    /// <summary>
    /// Captured by the reference capture at the end of BuildRenderTree so the Retry button in
    /// ErrorContent can call Recover and render the page body again.
    /// </summary>
    private Microsoft.AspNetCore.Components.Web.ErrorBoundary? _errorBoundary;
    /// <summary>
    /// Starts true so the first render shows the loading strip and suppresses the empty-state
    /// panel, which only appears when the list is empty and no load is running.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set by a failed stats or list fetch and shown under the filters; only LoadAsync resets it to
    /// null, so reloads triggered by filters or paging leave an earlier message in place.
    /// </summary>
    private string? _error;
    /// <summary>
    /// The current page only, replaced whole on each fetch; bulk selection, keyboard navigation and
    /// the deep-link lookup all work against this list, not the full match set.
    /// </summary>
    private IReadOnlyList<UiInboxItem> _items = [];
    /// <summary>
    /// Both scope fields stay null until ResolveScopeFields sets them; the claims fallback can
    /// leave _tenantId as an empty string, which is non-null and so lets fetches run.
    /// </summary>
    private string? _userId;
    private string? _tenantId;
    /// <summary>
    /// The four counts come from one GetStatsAsync call; the poll compares all four as a tuple to
    /// decide whether the list needs re-fetching.
    /// </summary>
    private int _totalCount;
    private int _pendingCount;
    private int _criticalCount;
    private int _approvalCount;
    /// <summary>
    /// Created at the end of OnInitializedAsync after the first load, and disposed in DisposeAsync
    /// so no tick runs against a removed component.
    /// </summary>
    private System.Threading.Timer? _refreshTimer;
    /// <summary>
    /// Shared guard between LoadAsync and the timer poll, both of which check it before starting
    /// and clear it in a finally block, so a poll tick and a manual refresh do not fetch at the
    /// same time.
    /// </summary>
    private bool _refreshing;

    // Selection state
    private UiInboxItem? _selected;
    /// <summary>
    /// Null when the selected item has no aggregate key or the lookup failed; when null, the
    /// lifecycle buttons render only for approval items, and completed or rejected items show a "no
    /// further action" note instead.
    /// </summary>
    private UiInboxAggregate? _selectedAggregate;
    /// <summary>
    /// Holds at most 100 entries because LoadTimelineAsync asks for 100; the Timeline tab is hidden
    /// while this is empty, and LatestEscalation reads the escalation banner data from it.
    /// </summary>
    private IReadOnlyList<UiInboxItem> _timelineItems = [];
    // The case panel (linked workflow) for the selected item, captured as a component reference.
    private WorkflowDetailPanel? _casePanel;
    /// <summary>
    /// Audit events for the selected item's aggregate key, shown in the Audit tab's action log;
    /// empty for rows without a key.
    /// </summary>
    private IReadOnlyList<UiAuditEvent> _auditEvents = [];
    private IReadOnlyList<UiInboxItem> _relatedItems = [];
    /// <summary>
    /// Result text of ExecuteOperation for the selected item; both are cleared when any item is
    /// selected and when a new operation starts, so at most one of them is shown.
    /// </summary>
    private string? _actionError;
    private string? _actionMessage;
    /// <summary>
    /// Disables every offered-action button in the detail header while one operation is in flight.
    /// </summary>
    private bool _executing;
    /// <summary>
    /// One of "overview", "timeline", "knowledge" or "audit"; SelectItemAsync resets it to
    /// "overview" only when a different item id is opened, so re-selecting the same row keeps the
    /// open tab.
    /// </summary>
    private string _detailTab = "overview";

    // Filter state — mirrors UiInboxFilter as flat fields bound to the filter controls.
    private string? _filterStatus = "pending";
    private string? _filterPriority;
    private string? _filterContentType;
    private string? _filterSource;
    private string? _filterKind;
    private string? _filterCanonicalTag;
    /// <summary>
    /// The search text is never touched by AdoptView or DropTheViewsHiddenParts, so it survives
    /// entering or leaving a view and changing dropdowns.
    /// </summary>
    private string? _filterQuery;
    // Queue shaping (from a rule view): which projection to render over the matched
    // events (one row per aggregate / per app thread), and a filter expression on
    // domain payload fields. View-supplied only — changing a filter dropdown drops them.
    private string? _filterRows;
    private bool _filterLatestPerThread;
    private IReadOnlyList<string>? _filterExcludeContentTypes;
    private string? _filterExpression;

    // Paging
    private int _page;
    /// <summary>
    /// Page index _page is zero-based with 50 items per page; for 120 matches the pages are 0, 1
    /// and 2, and the last shows items 101–120.
    /// </summary>
    private const int _pageSize = 50;
    /// <summary>
    /// Server-side TotalCount for the whole filter, not the current page; the pager renders only
    /// when it exceeds one page.
    /// </summary>
    private int _totalMatching;

    // Sentinel filter values behind the count chips.
    private const string ActiveStatusSentinel = "_active";
    private const string DangerPriority = "_danger";
    private const string ApprovalContent = "_approval";

    // Saved views (enabled View rules).
    private List<UiInboxRule> _views = [];
    // Active saved view name, when the queue was opened via a ?view= link (drives the
    // "View" banner).
    private string? _activeViewName;
    // The materialized view rule behind _activeViewName — its filter description is the
    // banner chip's tooltip. Null when the active queue name is a bookmarked query rather
    // than a saved view.
    private UiInboxRule? _appliedView;
    // Count of enabled non-view rules on the tenant — drives the "N rules are shaping
    // this inbox" disclosure so hidden rows are never invisible.
    private int _shapingRuleCount;
    // Folder filter from the URL (?source=&kind=&subtype=) — set when arriving via the
    // Monitors page, where folders are two-level and triage belongs here, not on Monitors.
    [SupplyParameterFromQuery(Name = "source")]
    public string? QuerySource { get; set; }
    /// <summary>
    /// The three folder parameters map one-to-one onto _filterSource, _filterKind and
    /// _filterCanonicalTag in AdoptQueryFilter; subtype becomes the canonical tag.
    /// </summary>
    [SupplyParameterFromQuery(Name = "kind")]
    public string? QueryKind { get; set; }
    [SupplyParameterFromQuery(Name = "subtype")]
    public string? QuerySubtype { get; set; }
    /// <summary>
    /// Names a saved view; when it matches an enabled View rule loaded by LoadViewsAsync, that
    /// view's whole filter replaces the folder parameters.
    /// </summary>
    [SupplyParameterFromQuery(Name = "view")]
    public string? QueryView { get; set; }
    // The query values actually applied to the folder filter — re-applied only when a
    // param changes, so page-internal (filter-dropdown) changes don't get lost.
    private string? _appliedQuerySource;
    private string? _appliedQueryKind;
    private string? _appliedQueryView;

    // Per-agent POV: optional and lazy. Held ONLY here — never merged into the item
    // envelope. Shown only while _povForItemId matches the selection.
    private UiAgentPov? _pov;
    private string? _povForItemId;
    // Number of related experience cards for the selected item; reset when another
    // item (different aggregate or title) is opened so the Knowledge tab does not keep
    // showing the previous item's count.
    private int _knowledgeCount;
    private bool _povLoading;

    // Bulk selection
    private readonly HashSet<string> _checkedIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled by the element reference capture on the select-all checkbox and handed to JS interop,
    /// since the indeterminate state cannot be set through a Blazor attribute.
    /// </summary>
    private ElementReference _selectAllBox;
    /// <summary>
    /// The indeterminate value last pushed to the browser; OnAfterRenderAsync compares against it
    /// to skip repeat interop calls on renders that change nothing.
    /// </summary>
    private bool _selectAllHalfTicked;
    /// <summary>
    /// _bulkBusy disables the three bulk buttons during BulkAsync; the notice stays until dismissed
    /// or until ReloadFirstPageAsync clears it, and its flag picks red for partial failure or green
    /// otherwise.
    /// </summary>
    private bool _bulkBusy;
    private string? _bulkNotice;
    private bool _bulkNoticeIsError;

    /// <summary>
    /// Shared options for pretty-printing the raw event payload in the Overview tab, created once
    /// for the class.
    /// </summary>
    private static readonly JsonSerializerOptions s_indentedJson = new() { WriteIndented = true };

    /// <summary>
    /// An approval request id from ?approval=; it is read only once in OnInitializedAsync, so a
    /// later change of this parameter on the same page instance does not select anything.
    /// </summary>
    [SupplyParameterFromQuery(Name = "approval")]
    public string? DeepLinkApprovalId { get; set; }

    /// <summary>
    /// Runs the steps in a fixed order: scope first because every fetch needs user and tenant,
    /// views before the filter is adopted, the first page before the deep-link lookup because that
    /// lookup first searches the loaded page, and the poll timer last.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await ResolveScopeFields();
        // Shared views load BEFORE the first AdoptQueryFilter: if the page opened on a
        // ?view= link, the view's filter must govern the first fetch (otherwise the
        // banner would announce a view whose filter never ran).
        await LoadViewsAsync();
        AdoptQueryFilter();
        await LoadAsync();
        // Runs after LoadAsync so a deep-linked approval that is on the first page is found
        // without an extra related-items call.
        await TrySelectDeepLinkApprovalAsync();

        // Counter refresh poll: stat counts are re-read every 10 seconds and the header
        // re-renders to show the bump. The list is re-fetched only when a count changed;
        // the timeline and the selection stay as they are. The Refresh button re-fetches both.
        _refreshTimer = new System.Threading.Timer(async _ =>
        {
            // This first check runs on the timer thread and only avoids queuing work on the
            // renderer while a load is running; the check inside InvokeAsync is the one that runs
            // in order with LoadAsync, which sets the same flag on the renderer's context.
            if (_refreshing) return;
            await InvokeAsync(async () =>
            {
                if (_refreshing) return;
                _refreshing = true;
                try
                {
                    // Tuple equality compares element by element: (12, 5, 1, 0) before and (12, 6,
                    // 1, 0) after differ, so the current page is re-fetched; identical counts skip
                    // the list fetch entirely.
                    var prev = (_totalCount, _pendingCount, _criticalCount, _approvalCount);
                    await UpdateStatsAsync();
                    if ((_totalCount, _pendingCount, _criticalCount, _approvalCount) != prev)
                        await LoadItemsAsync();
                    // The timer callback is not a UI event, so Blazor does not re-render on its
                    // own; without this the new counts would not appear until the next user
                    // interaction.
                    StateHasChanged();
                }
                finally { _refreshing = false; }
            });
        },
        null,
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Blazor calls this right after OnInitializedAsync as well; AdoptQueryFilter has already
    /// stored the applied values by then, so all four comparisons match and no second fetch
    /// happens. Later navigations on the same page, such as the "clear" chips going to /inbox,
    /// change the parameters and take the reload path.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // A ?source=&kind= arrives from the Monitors folder link (or a copied URL). Apply
        // it as the folder filter and reload — but only when it actually changes, so
        // unrelated parameter updates don't clobber the user's own filter dropdown choices.
        if (_appliedQuerySource == QuerySource
            && _appliedQueryKind == QueryKind
            && _appliedQuerySubtype == QuerySubtype
            && _appliedQueryView == QueryView)
            return;
        // Adopting replaces the filter fields, and the reload starts from page 0 because the old
        // page index may be beyond the new result set.
        AdoptQueryFilter();
        await ReloadFirstPageAsync();
    }

    /// <summary>
    /// Adopt the ?source=&amp;kind=&amp;subtype= folder params, or — when ?view= names a materialized saved view
    /// — that view's filter. The view wins; its (null) slots clear rather than inherit whatever a
    /// page-internal dropdown happened to hold.
    /// </summary>
    private void AdoptQueryFilter()
    {
        // Recorded before anything else so the next OnParametersSetAsync sees these exact values
        // as already applied, even if the view lookup below finds nothing.
        _appliedQuerySource = QuerySource;
        _appliedQueryKind = QueryKind;
        _appliedQuerySubtype = QuerySubtype;
        _appliedQueryView = QueryView;
        // Null for a blank name, a name with no enabled View rule, or when LoadViewsAsync failed;
        // in each of these cases the folder branch runs and ?view= has no effect on the filter.
        var view = FindView(QueryView);
        if (view is not null)
            AdoptView(view);
        else
        {
            // Adopting a query (bookmark, table link, folder param): leave a previously
            // adopted view entirely, or at least drop the shaping hidden parts before
            // stamping the visible ones — a stale ?rows=Aggregates from a prior view would
            // otherwise leak into the queue.
            if (_appliedView is not null)
                AdoptView(null);
            else
                DropTheViewsHiddenParts();
            // Folder parameters set only the three folder fields; blank or whitespace values
            // become null. With no previous view, status, priority and content type keep their
            // current values; for example, arriving with ?source=a on first load keeps status
            // "pending" and sets source to "a".
            _filterSource = NullToEmptyClear(QuerySource);
            _filterKind = NullToEmptyClear(QueryKind);
            _filterCanonicalTag = NullToEmptyClear(QuerySubtype);
        }
    }

    /// <summary>
    /// Used by startup and by the Refresh button. It returns without doing anything while the poll
    /// is running, because _refreshing is already set, and it renders once before the awaits so the
    /// loading strip shows and the Refresh button is disabled.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_refreshing) return;
        _refreshing = true;
        _loading = true;
        _error = null;
        // The explicit render is needed because the stats and list awaits follow; without it the
        // skeleton and cleared error would only appear after both finished.
        StateHasChanged();

        try
        {
            // Stats and list load one after the other, and each catches its own failure, so a
            // stats error still lets the list load and both messages can land in _error, with the
            // later one overwriting the earlier.
            await UpdateStatsAsync();
            await LoadItemsAsync();
        }
        finally
        {
            // No render call here; the startup lifecycle and the Refresh button's event callback
            // each re-render after this task completes.
            _loading = false;
            _refreshing = false;
        }
    }

    /// <summary>
    /// On failure the four counts keep their previous values and only _error changes, so the chips
    /// keep showing the last known numbers.
    /// </summary>
    private async Task UpdateStatsAsync()
    {
        if (_userId is null || _tenantId is null)
            return;

        try
        {
            var stats = await InboxService.GetStatsAsync(_userId, _tenantId);
            _totalCount = stats.TotalActive;
            _pendingCount = stats.Pending;
            _criticalCount = stats.Critical;
            _approvalCount = stats.PendingApproval;
        }
        catch (Exception ex)
        {
            _error = "Failed to load inbox: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds a fresh UiInboxFilter from the flat fields on every call, so whatever the dropdowns,
    /// chips, folder parameters or an adopted view last wrote is exactly what the server receives.
    /// </summary>
    private async Task LoadItemsAsync()
    {
        if (_userId is null || _tenantId is null)
            return;

        try
        {
            var filter = new UiInboxFilter
            {
                Status = _filterStatus,
                Priority = _filterPriority,
                ContentType = _filterContentType,
                Source = _filterSource,
                Kind = _filterKind,
                CanonicalTag = _filterCanonicalTag,
                Query = _filterQuery,
                // Queue shaping from a resolved rule view.
                Rows = _filterRows,
                LatestPerThread = _filterLatestPerThread,
                ExcludeContentTypes = _filterExcludeContentTypes,
                Expression = _filterExpression,
            };

            // Returns one page plus the total match count; both are stored together so the pager
            // and the page contents stay consistent.
            var page = await InboxService.ListPagedAsync(_userId, _tenantId, filter, _page, _pageSize);
            _items = page.Items;
            _totalMatching = page.TotalCount;
            // The current page ran past the end (items resolved elsewhere): step back to the last page.
            if (_items.Count == 0 && _page > 0 && _totalMatching > 0)
            {
                // Recomputes the last valid page from the new total: if page 3 (items 151–200) was
                // requested but only 120 now match, (120 - 1) / 50 = 2, and page 2 is fetched,
                // showing items 101–120.
                _page = Math.Max(0, (_totalMatching - 1) / _pageSize);
                var last = await InboxService.ListPagedAsync(_userId, _tenantId, filter, _page, _pageSize);
                _items = last.Items;
                _totalMatching = last.TotalCount;
            }
        }
        catch (Exception ex)
        {
            _error = "Failed to load items: " + ex.Message;
        }
        // Runs outside the try, so it applies even after a failed fetch, against whatever _items
        // then holds. It drops checks for rows that left the page; for example, checked ids {a, b,
        // c} with a new page holding only b leave {b}, and bulk actions can only reach visible
        // rows.
        _checkedIds.IntersectWith(_items.Select(i => i.Id));
    }

    /// <summary>
    /// Builds the page: title, a style block, and an ErrorBoundary around the PageBar with its
    /// Refresh action and the ListDetailLayout. The layout gets a ListHeader fragment with chips,
    /// banners, search, the bulk bar and dropdowns, a ListBody fragment with rows and the pager,
    /// and a Detail fragment; ErrorContent replaces the body with a Retry card when a render
    /// throws.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.AddContent(2, "Inbox");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n\r\n");
        // Local CSS for the unread dot, the bulk bar and its checkboxes, the clickable count chips
        // with their active border, and a rule that removes the generic detail-header padding when
        // the inbox header is inside it.
        __builder.AddMarkupContent(4, "<style>\r\n    .unread-dot { width: 7px; height: 7px; border-radius: 50%; background: var(--accent); flex-shrink: 0; }\r\n    .bulk-bar { display: flex; align-items: center; gap: 6px; padding: 6px 8px; margin-bottom: 6px; border: 1px solid var(--accent); border-radius: 6px; background: color-mix(in oklab, var(--accent) 8%, transparent); }\r\n    .bulk-check { margin: 0; align-self: center; justify-self: start; accent-color: var(--accent); }\r\n    .bulk-check:disabled { opacity: 0.25; }\r\n    .inbox-item-title.unread { font-weight: 600; }\r\n    .inbox-counts .inbox-count {\r\n        cursor: pointer;\r\n        border: 1px solid transparent;\r\n        background: transparent;\r\n        padding: 4px 8px;\r\n        font: inherit;\r\n        color: inherit;\r\n        text-align: left;\r\n    }\r\n    .inbox-counts .inbox-count:hover {\r\n        background: var(--surface-2);\r\n    }\r\n    .inbox-counts .inbox-count.active {\r\n        border-color: var(--accent);\r\n        background: var(--surface-2);\r\n    }\r\n    /* The pinned detail header hosts .inbox-detail-hd, which carries its own\r\n       padding + bottom border — collapse the generic wrapper\'s chrome. */\r\n    .ld-detail-header:has(.inbox-detail-hd) { padding: 0; border-bottom: 0; }\r\n</style>\r\n\r\n");
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.ErrorBoundary>(5);
        __builder.AddAttribute(6, "ChildContent", (RenderFragment)((__builder2) => {
            __builder2.OpenElement(7, "div");
            __builder2.AddAttribute(8, "class", "page-full");
            __builder2.OpenComponent<ValraVan.UI.Kit.PageBar>(9);
            __builder2.AddComponentParameter(10, "Title", "Inbox");
            __builder2.AddComponentParameter(11, "Crumb", "Workspace");
            __builder2.AddAttribute(12, "Actions", (RenderFragment)((__builder3) => {
                __builder3.OpenElement(13, "button");
                __builder3.AddAttribute(14, "class", "btn");
                // Refresh goes through LoadAsync, so it re-reads both counts and the current page
                // but keeps the selected item and its detail data.
                __builder3.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
                __builder3.AddAttribute(16, "disabled", _loading);
                __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(17);
                __builder3.AddComponentParameter(18, "Name", "refresh");
                __builder3.AddComponentParameter(19, "Size", 13);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(20, " Refresh\r\n                ");
                __builder3.CloseElement();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(21, "\r\n\r\n        ");
            __builder2.OpenComponent<ValraVan.UI.Kit.ListDetailLayout>(22);
            __builder2.AddComponentParameter(23, "ListWidth", "380px");
            // Both flags follow _selected, so the layout shows the detail pane and its back
            // control only while an item is selected.
            __builder2.AddComponentParameter(24, "DetailVisible", _selected is not null);
            __builder2.AddComponentParameter(25, "ResizeKey", "inbox");
            __builder2.AddComponentParameter(26, "HasSelection", _selected is not null);
            // Back only clears _selected; timeline, audit and related data stay in memory until
            // the next selection replaces them, unlike CloseDetail, which clears all of them.
            __builder2.AddComponentParameter(27, "OnBack", EventCallback.Factory.Create(this, () => _selected = null));
            __builder2.AddComponentParameter(28, "BackLabel", "Inbox");
            // The header fragment is built only with a selection, because RenderDetailHeader
            // dereferences _selected without a null check.
            __builder2.AddComponentParameter(29, "DetailHeader", _selected is null ? null : RenderDetailHeader());
            __builder2.AddAttribute(30, "ListHeader", (RenderFragment)((__builder3) => {
                __builder3.OpenElement(31, "div");
                __builder3.AddAttribute(32, "class", "inbox-counts");
                __builder3.OpenElement(33, "button");
                __builder3.AddAttribute(34, "type", "button");
                // A chip is lit when its filter slot holds the chip's value; clicking it goes
                // through ToggleChipAsync, which also leaves any adopted view.
                __builder3.AddAttribute(35, "class", "inbox-count ok " + (IsChipActive("active") ? "active" : ""));
                __builder3.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleChipAsync("active")));
                __builder3.OpenElement(37, "div");
                __builder3.AddAttribute(38, "class", "inbox-count-n");
                // The Active chip shows the stats' TotalActive count, independent of which filter
                // is applied to the list.
                __builder3.AddContent(39, _totalCount);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(40, "\r\n                        ");
                __builder3.AddMarkupContent(41, "<div class=\"inbox-count-l\">Active</div>");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(42, "\r\n                    ");
                __builder3.OpenElement(43, "button");
                __builder3.AddAttribute(44, "type", "button");
                __builder3.AddAttribute(45, "class", "inbox-count warn " + (IsChipActive("pending") ? "active" : ""));
                __builder3.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleChipAsync("pending")));
                __builder3.OpenElement(47, "div");
                __builder3.AddAttribute(48, "class", "inbox-count-n");
                __builder3.AddContent(49, _pendingCount);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(50, "\r\n                        ");
                __builder3.AddMarkupContent(51, "<div class=\"inbox-count-l\">Pending</div>");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(52, "\r\n                    ");
                __builder3.OpenElement(53, "button");
                __builder3.AddAttribute(54, "type", "button");
                __builder3.AddAttribute(55, "class", "inbox-count crit " + (IsChipActive("critical") ? "active" : ""));
                __builder3.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleChipAsync("critical")));
                __builder3.OpenElement(57, "div");
                __builder3.AddAttribute(58, "class", "inbox-count-n");
                __builder3.AddContent(59, _criticalCount);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(60, "\r\n                        ");
                __builder3.AddMarkupContent(61, "<div class=\"inbox-count-l\">Critical</div>");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(62, "\r\n                    ");
                __builder3.OpenElement(63, "button");
                __builder3.AddAttribute(64, "type", "button");
                __builder3.AddAttribute(65, "class", "inbox-count info " + (IsChipActive("approval") ? "active" : ""));
                __builder3.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleChipAsync("approval")));
                __builder3.OpenElement(67, "div");
                __builder3.AddAttribute(68, "class", "inbox-count-n");
                __builder3.AddContent(69, _approvalCount);
                __builder3.CloseElement();
                __builder3.AddMarkupContent(70, "\r\n                        ");
                __builder3.AddMarkupContent(71, "<div class=\"inbox-count-l\">Approval</div>");
                __builder3.CloseElement();
                __builder3.CloseElement();
                {
                    var __name = _activeViewName;
                    // The view banner appears only for a non-empty view name; its tooltip is the
                    // view filter description from ViewTitle, and its "clear" navigates away from
                    // the view.
                    if (__name is { Length: > 0 }) {
                        __builder3.OpenElement(72, "div");
                        __builder3.AddAttribute(73, "class", "row");
                        __builder3.AddAttribute(74, "style", "gap:6px;flex-wrap:wrap;margin-bottom:8px;align-items:center");
                        __builder3.AddMarkupContent(75, "<span class=\"uppercase-label\" style=\"margin-right:2px\">View</span>\r\n                        ");
                        __builder3.OpenElement(76, "span");
                        __builder3.AddAttribute(77, "class", "chip info");
                        __builder3.AddAttribute(78, "title", ViewTitle(_appliedView));
                        __builder3.AddContent(79, __name);
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(80, "\r\n                        ");
                        __builder3.OpenElement(81, "button");
                        __builder3.AddAttribute(82, "class", "chip");
                        __builder3.AddAttribute(83, "style", "cursor:pointer;border:0");
                        // "clear" navigates to bare /inbox, which empties every query parameter;
                        // OnParametersSetAsync then re-adopts with no view, so AdoptView(null)
                        // clears every filter slot, including status.
                        __builder3.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSourceKindFilter));
                        __builder3.AddAttribute(85, "title", "Leave this view");
                        __builder3.AddContent(86, "clear");
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                }
                // The disclosure counts enabled non-view rules; for example, 1 gives "1 rule is
                // shaping this inbox" and 3 gives "3 rules are shaping this inbox". It stays
                // hidden when LoadViewsAsync failed, because the count is then 0.
                if (_shapingRuleCount > 0) {
                    __builder3.OpenElement(87, "div");
                    __builder3.AddAttribute(88, "class", "row fs-11 muted");
                    __builder3.AddAttribute(89, "style", "gap:4px;align-items:center;margin-bottom:6px");
                    __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(90);
                    __builder3.AddComponentParameter(91, "Name", "filter");
                    __builder3.AddComponentParameter(92, "Size", 10);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(93, "\r\n                        ");
                    __builder3.OpenElement(94, "span");
                    __builder3.AddContent(95, _shapingRuleCount);
                    __builder3.AddContent(96, " rule");
                    __builder3.AddContent(97, _shapingRuleCount == 1 ? " is" : "s are");
                    __builder3.AddContent(98, " shaping this inbox");
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(99, "\r\n                        ");
                    __builder3.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(100);
                    // The link to the rules admin page renders only for users in one of the two
                    // listed roles; the count line itself is shown to everyone.
                    __builder3.AddComponentParameter(101, "Roles", "admin,ValraVan-admin");
                    __builder3.AddAttribute(102, "Authorized", (RenderFragment<AuthenticationState>)((context) => (__builder4) => {
                        __builder4.AddMarkupContent(103, "\r\n                                — ");
                        __builder4.AddMarkupContent(104, "<a href=\"/admin/inbox-rules\">view</a>");
                    }
                    ));
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                }
                // The folder chip appears when any of the three folder fields is set, whether it
                // came from query parameters or from an adopted view's filter.
                if (!string.IsNullOrEmpty(_filterSource) || !string.IsNullOrEmpty(_filterKind) || !string.IsNullOrEmpty(_filterCanonicalTag)) {
                    __builder3.OpenElement(105, "div");
                    __builder3.AddAttribute(106, "class", "row");
                    __builder3.AddAttribute(107, "style", "gap:6px;align-items:center;margin-bottom:6px");
                    __builder3.AddMarkupContent(108, "<span class=\"uppercase-label\">Folder</span>\r\n                        ");
                    __builder3.OpenElement(109, "span");
                    __builder3.AddAttribute(110, "class", "chip info fs-10");
                    __builder3.AddContent(111, FolderLabel);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(112, "\r\n                        ");
                    __builder3.OpenElement(113, "button");
                    __builder3.AddAttribute(114, "class", "chip");
                    __builder3.AddAttribute(115, "style", "cursor:pointer;border:0;font-size:10px");
                    // Same navigation as the view "clear": dropping the query string resets the
                    // folder fields through AdoptQueryFilter.
                    __builder3.AddAttribute(116, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSourceKindFilter));
                    __builder3.AddAttribute(117, "title", "Clear folder filter");
                    __builder3.AddContent(118, "clear");
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                __builder3.OpenElement(119, "div");
                __builder3.AddAttribute(120, "class", "input-icon mb-6");
                __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(121);
                __builder3.AddComponentParameter(122, "Name", "search");
                __builder3.AddComponentParameter(123, "Size", 13);
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(124, "\r\n                    ");
                __builder3.OpenElement(125, "input");
                __builder3.AddAttribute(126, "class", "input fs-12");
                __builder3.AddAttribute(127, "placeholder", "Search title or summary…");
                __builder3.AddAttribute(128, "value", _filterQuery);
                // onchange fires when the input is committed, not per keystroke; an emptied box
                // becomes null through EmptyToNull, which removes the text filter, and the list
                // restarts at page 0.
                __builder3.AddAttribute(129, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnFilterChanged_Query(EmptyToNull(e.Value))));
                __builder3.AddAttribute(130, "aria-label", "Search inbox items");
                __builder3.CloseElement();
                __builder3.CloseElement();
                // The bulk bar, and with it the select-all box, exists only while at least one row
                // is checked.
                if (_checkedIds.Count > 0) {
                    __builder3.OpenElement(131, "div");
                    __builder3.AddAttribute(132, "class", "bulk-bar");
                    __builder3.OpenElement(133, "input");
                    __builder3.AddAttribute(134, "type", "checkbox");
                    __builder3.AddAttribute(135, "class", "bulk-check");
                    __builder3.AddAttribute(136, "aria-label", "Select every listed item");
                    // Checked only when every selectable row on the page is checked; the partial
                    // state is pushed separately through JS in OnAfterRenderAsync.
                    __builder3.AddAttribute(137, "checked", AllSelectable);
                    __builder3.AddAttribute(138, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleAll));
                    // The captured reference is replaced each time the bulk bar is rendered, since
                    // the box is removed whenever nothing is checked.
                    __builder3.AddElementReferenceCapture(139, (__value) => {
                        _selectAllBox = __value;
                    }
                    );
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(140, "\r\n                        ");
                    __builder3.OpenElement(141, "span");
                    __builder3.AddAttribute(142, "class", "mono fs-11");
                    __builder3.AddContent(143, _checkedIds.Count);
                    __builder3.AddContent(144, " selected");
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(145, "\r\n                        ");
                    __builder3.OpenElement(146, "button");
                    __builder3.AddAttribute(147, "class", "btn btn-sm");
                    __builder3.AddAttribute(148, "disabled", _bulkBusy);
                    // Each bulk action passes BulkAsync a delegate that takes an aggregate key;
                    // the second argument is the verb used in the result notice.
                    __builder3.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BulkAsync(k => Lifecycle.AckAsync(k), "Acknowledged")));
                    __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(150);
                    __builder3.AddComponentParameter(151, "Name", "check");
                    __builder3.AddComponentParameter(152, "Size", 12);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(153, " Ack\r\n                        ");
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(154, "\r\n                        ");
                    __builder3.OpenElement(155, "button");
                    __builder3.AddAttribute(156, "class", "btn btn-sm");
                    __builder3.AddAttribute(157, "disabled", _bulkBusy);
                    // The defer-until time is computed when the button is clicked: UTC now plus
                    // one day, the same value for every target in that batch.
                    __builder3.AddAttribute(158, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BulkAsync(k => Lifecycle.DeferAsync(k, DateTime.UtcNow.AddDays(1)), "Deferred 1 day")));
                    __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(159);
                    __builder3.AddComponentParameter(160, "Name", "defer");
                    __builder3.AddComponentParameter(161, "Size", 12);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(162, " Defer 1d\r\n                        ");
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(163, "\r\n                        ");
                    __builder3.OpenElement(164, "button");
                    __builder3.AddAttribute(165, "class", "btn btn-sm");
                    __builder3.AddAttribute(166, "disabled", _bulkBusy);
                    // Bulk resolve always uses the Completed resolution.
                    __builder3.AddAttribute(167, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => BulkAsync(k => Lifecycle.ResolveAsync(k, ValraVan.UI.Abstractions.Models.UiInboxResolution.Completed), "Resolved")));
                    __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(168);
                    __builder3.AddComponentParameter(169, "Name", "archive");
                    __builder3.AddComponentParameter(170, "Size", 12);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(171, " Resolve\r\n                        ");
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(172, "\r\n                        <div class=\"spacer\"></div>\r\n                        ");
                    __builder3.OpenElement(173, "button");
                    __builder3.AddAttribute(174, "class", "btn btn-sm ghost");
                    // Clearing only empties the set; the bar disappears on the re-render that
                    // follows, and OnAfterRenderAsync then resets the stored indeterminate flag.
                    __builder3.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _checkedIds.Clear()));
                    __builder3.AddContent(176, "Clear");
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
                __builder3.OpenElement(177, "div");
                __builder3.AddAttribute(178, "class", "inbox-filters");
                __builder3.OpenElement(179, "select");
                __builder3.AddAttribute(180, "class", "input select");
                __builder3.AddAttribute(181, "style", "flex:1;font-size:11px");
                // The empty value means no status filter; EmptyToNull turns it back into null, and
                // each option's selected flag mirrors _filterStatus.
                __builder3.AddAttribute(182, "value", _filterStatus ?? "");
                __builder3.AddAttribute(183, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnFilterChanged_Status(EmptyToNull(e.Value))));
                __builder3.OpenElement(184, "option");
                __builder3.AddAttribute(185, "value", "");
                __builder3.AddAttribute(186, "selected", _filterStatus == null);
                __builder3.AddContent(187, "All status");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(188, "\r\n                        ");
                __builder3.OpenElement(189, "option");
                // "Active (non-terminal)" uses the same sentinel as the Active count chip, so
                // choosing it here also lights that chip.
                __builder3.AddAttribute(190, "value", ActiveStatusSentinel);
                __builder3.AddAttribute(191, "selected", _filterStatus == ActiveStatusSentinel);
                __builder3.AddContent(192, "Active (non-terminal)");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(193, "\r\n                        ");
                __builder3.OpenElement(194, "option");
                __builder3.AddAttribute(195, "value", "pending");
                __builder3.AddAttribute(196, "selected", _filterStatus == "pending");
                __builder3.AddContent(197, "Pending");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(198, "\r\n                        ");
                __builder3.OpenElement(199, "option");
                __builder3.AddAttribute(200, "value", "pending_approval");
                __builder3.AddAttribute(201, "selected", _filterStatus == "pending_approval");
                __builder3.AddContent(202, "Pending approval");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(203, "\r\n                        ");
                __builder3.OpenElement(204, "option");
                __builder3.AddAttribute(205, "value", "acknowledged");
                __builder3.AddAttribute(206, "selected", _filterStatus == "acknowledged");
                __builder3.AddContent(207, "Acknowledged");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(208, "\r\n                        ");
                __builder3.OpenElement(209, "option");
                __builder3.AddAttribute(210, "value", "escalated");
                __builder3.AddAttribute(211, "selected", _filterStatus == "escalated");
                __builder3.AddContent(212, "Escalated");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(213, "\r\n                        ");
                __builder3.OpenElement(214, "option");
                __builder3.AddAttribute(215, "value", "reopened");
                __builder3.AddAttribute(216, "selected", _filterStatus == "reopened");
                __builder3.AddContent(217, "Reopened");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(218, "\r\n                        ");
                __builder3.OpenElement(219, "option");
                __builder3.AddAttribute(220, "value", "deferred");
                __builder3.AddAttribute(221, "selected", _filterStatus == "deferred");
                __builder3.AddContent(222, "Deferred");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(223, "\r\n                        ");
                __builder3.OpenElement(224, "option");
                __builder3.AddAttribute(225, "value", "rejected");
                __builder3.AddAttribute(226, "selected", _filterStatus == "rejected");
                __builder3.AddContent(227, "Rejected");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(228, "\r\n                        ");
                __builder3.OpenElement(229, "option");
                __builder3.AddAttribute(230, "value", "completed");
                __builder3.AddAttribute(231, "selected", _filterStatus == "completed");
                __builder3.AddContent(232, "Completed");
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(233, "\r\n                    ");
                __builder3.OpenElement(234, "select");
                __builder3.AddAttribute(235, "class", "input select");
                __builder3.AddAttribute(236, "style", "flex:1;font-size:11px");
                // Priority values are sent as written here; the chip-only Critical value shares
                // this select through the DangerPriority option.
                __builder3.AddAttribute(237, "value", _filterPriority ?? "");
                __builder3.AddAttribute(238, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnFilterChanged_Priority(EmptyToNull(e.Value))));
                __builder3.OpenElement(239, "option");
                __builder3.AddAttribute(240, "value", "");
                __builder3.AddAttribute(241, "selected", _filterPriority == null);
                __builder3.AddContent(242, "All priority");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(243, "\r\n                        ");
                __builder3.OpenElement(244, "option");
                __builder3.AddAttribute(245, "value", "Low");
                __builder3.AddAttribute(246, "selected", _filterPriority == "Low");
                __builder3.AddContent(247, "Low");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(248, "\r\n                        ");
                __builder3.OpenElement(249, "option");
                __builder3.AddAttribute(250, "value", "Medium");
                __builder3.AddAttribute(251, "selected", _filterPriority == "Medium");
                __builder3.AddContent(252, "Medium");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(253, "\r\n                        ");
                __builder3.OpenElement(254, "option");
                __builder3.AddAttribute(255, "value", "High");
                __builder3.AddAttribute(256, "selected", _filterPriority == "High");
                __builder3.AddContent(257, "High");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(258, "\r\n                        ");
                __builder3.OpenElement(259, "option");
                __builder3.AddAttribute(260, "value", "Urgent");
                __builder3.AddAttribute(261, "selected", _filterPriority == "Urgent");
                __builder3.AddContent(262, "Urgent");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(263, "\r\n                        ");
                __builder3.OpenElement(264, "option");
                __builder3.AddAttribute(265, "value", DangerPriority);
                __builder3.AddContent(266, "Critical");
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.AddMarkupContent(267, "\r\n                    ");
                __builder3.OpenElement(268, "select");
                __builder3.AddAttribute(269, "class", "input select");
                __builder3.AddAttribute(270, "style", "flex:1;font-size:11px");
                __builder3.AddAttribute(271, "value", _filterContentType ?? "");
                __builder3.AddAttribute(272, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) => OnFilterChanged_ContentType(EmptyToNull(e.Value))));
                __builder3.OpenElement(273, "option");
                __builder3.AddAttribute(274, "value", "");
                __builder3.AddAttribute(275, "selected", _filterContentType == null);
                __builder3.AddContent(276, "All types");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(277, "\r\n                        ");
                __builder3.OpenElement(278, "option");
                // The Approval option uses the same sentinel as the Approval chip, so both
                // controls drive one content-type value.
                __builder3.AddAttribute(279, "value", ApprovalContent);
                __builder3.AddContent(280, "Approval");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(281, "\r\n                        ");
                __builder3.OpenElement(282, "option");
                __builder3.AddAttribute(283, "value", "alert");
                __builder3.AddAttribute(284, "selected", _filterContentType == "alert");
                __builder3.AddContent(285, "Alert");
                __builder3.CloseElement();
                __builder3.AddMarkupContent(286, "\r\n                        ");
                __builder3.OpenElement(287, "option");
                __builder3.AddAttribute(288, "value", "generic");
                __builder3.AddAttribute(289, "selected", _filterContentType == "generic");
                __builder3.AddContent(290, "Generic");
                __builder3.CloseElement();
                __builder3.CloseElement();
                __builder3.CloseElement();
                // A thin loading strip shown whenever _loading is set, above the list.
                if (_loading) {
                    __builder3.AddMarkupContent(291, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
                }
                if (_error is not null) {
                    __builder3.OpenElement(292, "div");
                    __builder3.AddAttribute(293, "style", "padding:10px 14px;color:var(--danger-text);font-size:12px");
                    __builder3.AddContent(294, _error);
                    __builder3.CloseElement();
                }
                // The bulk result notice is red when any target failed and green otherwise;
                // dismissing it only clears the text.
                if (_bulkNotice is not null) {
                    __builder3.OpenElement(295, "div");
                    __builder3.AddAttribute(296, "class", "row");
                    __builder3.AddAttribute(297, "style", "padding:6px 14px;gap:8px;align-items:center;font-size:12px;color:" + (_bulkNoticeIsError ? "var(--danger-text)" : "var(--success-text)"));
                    __builder3.OpenElement(298, "span");
                    __builder3.AddAttribute(299, "class", "flex-1");
                    __builder3.AddContent(300, _bulkNotice);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(301, "\r\n                        ");
                    __builder3.OpenElement(302, "button");
                    __builder3.AddAttribute(303, "class", "btn btn-sm ghost");
                    __builder3.AddAttribute(304, "style", "padding:0 4px");
                    __builder3.AddAttribute(305, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _bulkNotice = null));
                    __builder3.AddAttribute(306, "title", "Dismiss");
                    __builder3.AddAttribute(307, "aria-label", "Dismiss");
                    __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(308);
                    __builder3.AddComponentParameter(309, "Name", "x");
                    __builder3.AddComponentParameter(310, "Size", 11);
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
            }
            ));
            __builder2.AddAttribute(311, "ListBody", (RenderFragment)((__builder3) => {
                // The empty-state panel shows only when no load is running. Its message and hint
                // depend on HasAnyFilter, and the return exits this fragment, so the pager is not
                // rendered for an empty page.
                if (_items.Count == 0 && !_loading) {
                    __builder3.OpenComponent<ValraVan.UI.Kit.GfEmptyState>(312);
                    __builder3.AddComponentParameter(313, "Icon", "inbox");
                    __builder3.AddComponentParameter(314, "Message", ( HasAnyFilter ? "No items match the current filter." : "Your inbox is empty."));
                    __builder3.AddComponentParameter(315, "Hint", ( HasAnyFilter ? null :
                                        "Connect your channels — or ask your admin to wire tenant sources like Jira, GitHub or Slack — and incoming events land here as triageable work items."));
                    __builder3.AddAttribute(316, "ChildContent", (RenderFragment)((__builder4) => {
                        if (!HasAnyFilter) {
                            __builder4.OpenElement(317, "div");
                            __builder4.AddAttribute(318, "class", "row");
                            __builder4.AddAttribute(319, "style", "gap:6px");
                            __builder4.OpenElement(320, "a");
                            __builder4.AddAttribute(321, "class", "btn accent");
                            __builder4.AddAttribute(322, "href", "/me/connections");
                            __builder4.OpenComponent<ValraVan.UI.Kit.GfIcon>(323);
                            __builder4.AddComponentParameter(324, "Name", "link");
                            __builder4.AddComponentParameter(325, "Size", 13);
                            __builder4.CloseComponent();
                            __builder4.AddContent(326, " Connect your channels");
                            __builder4.CloseElement();
                            __builder4.AddMarkupContent(327, "\r\n                                ");
                            __builder4.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(328);
                            __builder4.AddComponentParameter(329, "Roles", "admin,ValraVan-admin");
                            __builder4.AddAttribute(330, "Authorized", (RenderFragment<AuthenticationState>)((context) => (__builder5) => {
                                __builder5.OpenElement(331, "a");
                                __builder5.AddAttribute(332, "class", "btn ghost");
                                __builder5.AddAttribute(333, "href", "/admin/plugins");
                                __builder5.OpenComponent<ValraVan.UI.Kit.GfIcon>(334);
                                __builder5.AddComponentParameter(335, "Name", "plug");
                                __builder5.AddComponentParameter(336, "Size", 13);
                                __builder5.CloseComponent();
                                __builder5.AddContent(337, " Tenant sources");
                                __builder5.CloseElement();
                            }
                            ));
                            __builder4.CloseComponent();
                            __builder4.CloseElement();
                        }
                    }
                    ));
                    __builder3.CloseComponent();
                    return;
                }
                else {
                    foreach (var item in _items) {
                        // Acknowledged, completed and rejected rows count as read: they get the
                        // "read" class and never show the unread dot, even with unseen activity.
                        // Deferred rows are not in this set.
                        var isTerminal = item.Status is "acknowledged" or "completed" or "rejected";
                        __builder3.OpenElement(338, "div");
                        // The row class combines "active" for the selected id and "read" for
                        // terminal status; the comparison is by id, so a re-fetched copy of the
                        // selected item still lights its row.
                        __builder3.AddAttribute(339, "class", "inbox-item " + ( (item.Id == _selected?.Id) ? "active" : "" ) + " " + ( isTerminal ? "read" : "" ));
                        __builder3.AddAttribute(340, "role", "button");
                        __builder3.AddAttribute(341, "tabindex", "0");
                        __builder3.AddAttribute(342, "aria-label", item.Title);
                        // Clicking selects through the async-void SelectItem wrapper; key presses
                        // go to OnRowKeyDown, which handles Enter, Space, the arrow keys and
                        // Escape.
                        __builder3.AddAttribute(343, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(item)));
                        __builder3.AddAttribute(344, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) => OnRowKeyDown(e, item)));
                        __builder3.OpenElement(345, "input");
                        __builder3.AddAttribute(346, "type", "checkbox");
                        __builder3.AddAttribute(347, "class", "bulk-check");
                        __builder3.AddAttribute(348, "aria-label", "Select item");
                        __builder3.AddAttribute(349, "checked", _checkedIds.Contains(item.Id));
                        // Rows without an aggregate key cannot be checked, because every bulk
                        // operation is addressed by aggregate key.
                        __builder3.AddAttribute(350, "disabled", string.IsNullOrEmpty(item.AggregateKey));
                        __builder3.AddAttribute(351, "title", string.IsNullOrEmpty(item.AggregateKey) ? "Legacy row — no bulk actions" : null);
                        // Stopping click propagation keeps a checkbox click from also reaching the
                        // row's onclick and opening the item.
                        __builder3.AddEventStopPropagationAttribute(352, "onclick", true);
                        __builder3.AddAttribute(353, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => ToggleChecked(item.Id)));
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(354, "\r\n                            ");
                        __builder3.OpenElement(355, "div");
                        // The left rail colour class comes from PrioRail: urgent or critical map
                        // to "high", high maps to "med", and anything else maps to "low".
                        __builder3.AddAttribute(356, "class", "inbox-item-prio " + PrioRail(item.Priority));
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(357, "\r\n                            ");
                        __builder3.OpenElement(358, "div");
                        __builder3.AddAttribute(359, "style", "min-width:0");
                        __builder3.OpenElement(360, "div");
                        __builder3.AddAttribute(361, "class", "row");
                        __builder3.AddAttribute(362, "style", "gap:6px");
                        if (item.HasUnseenActivity && !isTerminal) {
                            __builder3.AddMarkupContent(363, "<span class=\"unread-dot\" title=\"Unseen activity\"></span>");
                        }
                        __builder3.OpenElement(364, "span");
                        __builder3.AddAttribute(365, "class", "inbox-item-title truncate " + ((item.HasUnseenActivity && !isTerminal) ? "unread" : ""));
                        __builder3.AddContent(366, item.Title);
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        if (!string.IsNullOrWhiteSpace(item.Summary)) {
                            __builder3.OpenElement(367, "div");
                            __builder3.AddAttribute(368, "class", "truncate");
                            __builder3.AddAttribute(369, "style", "font-size:11.5px;color:var(--text-3);margin-top:2px");
                            __builder3.AddAttribute(370, "title", item.Summary);
                            __builder3.AddContent(371, item.Summary);
                            __builder3.CloseElement();
                        }
                        __builder3.OpenElement(372, "div");
                        __builder3.AddAttribute(373, "class", "inbox-item-meta");
                        __builder3.OpenElement(374, "span");
                        __builder3.AddAttribute(375, "class", "chip-dot");
                        __builder3.AddAttribute(376, "style", "flex-shrink:0;background:" + StatusDotColor(item.Status));
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(377, "\r\n                                    ");
                        __builder3.OpenElement(378, "span");
                        __builder3.AddAttribute(379, "style", "flex-shrink:0");
                        // An empty status is shown as "pending", matching the detail header chip.
                        __builder3.AddContent(380, string.IsNullOrEmpty(item.Status) ? "pending" : item.Status);
                        __builder3.CloseElement();
                        // The escalation marker appears only above level 0, and the tooltip states
                        // the exact level.
                        if (item.EscalationLevel > 0) {
                            __builder3.AddMarkupContent(381, "<span class=\"sep\">·</span>\r\n                                        ");
                            __builder3.OpenElement(382, "span");
                            __builder3.AddAttribute(383, "style", "flex-shrink:0;color:var(--danger);font-weight:600");
                            __builder3.AddAttribute(384, "title", "Escalated to level " + item.EscalationLevel);
                            __builder3.AddMarkupContent(385, "esc·");
                            __builder3.AddContent(386, item.EscalationLevel);
                            __builder3.CloseElement();
                        }
                        // A snooze countdown shows only for deferred rows that carry a
                        // DeferredUntil time; the tooltip gives the absolute time.
                        if (item.Status == "deferred" && item.DeferredUntil is { } deferEnd) {
                            __builder3.AddMarkupContent(387, "<span class=\"sep\">·</span>\r\n                                        ");
                            __builder3.OpenElement(388, "span");
                            __builder3.AddAttribute(389, "style", "flex-shrink:0;color:var(--text-3)");
                            __builder3.AddAttribute(390, "title", "Snoozed until " + AbsTime(deferEnd));
                            __builder3.AddContent(391, ResurfaceCountdown(deferEnd));
                            __builder3.CloseElement();
                        }
                        if (!string.IsNullOrEmpty(item.Source)) {
                            __builder3.AddMarkupContent(392, "<span class=\"sep\">·</span>\r\n                                        ");
                            __builder3.OpenElement(393, "span");
                            __builder3.AddAttribute(394, "style", "flex-shrink:0");
                            __builder3.AddContent(395, item.Source);
                            __builder3.CloseElement();
                        }
                        if (item.AggregateChildCount > 0) {
                            __builder3.AddMarkupContent(396, "<span class=\"sep\">·</span>\r\n                                        ");
                            __builder3.OpenElement(397, "span");
                            __builder3.AddAttribute(398, "style", "flex-shrink:0");
                            // The thread size counts the row itself: 2 child events show "3 in
                            // thread".
                            __builder3.AddContent(399, item.AggregateChildCount + 1);
                            __builder3.AddContent(400, " in thread");
                            __builder3.CloseElement();
                        }
                        // The repeat marker appears from the second occurrence, as "×2".
                        if (item.OccurrenceCount > 1) {
                            __builder3.AddMarkupContent(401, "<span class=\"sep\">·</span>\r\n                                        ");
                            __builder3.OpenElement(402, "span");
                            __builder3.AddAttribute(403, "style", "flex-shrink:0");
                            __builder3.AddMarkupContent(404, "×");
                            __builder3.AddContent(405, item.OccurrenceCount);
                            __builder3.CloseElement();
                        }
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                        __builder3.AddMarkupContent(406, "\r\n                            ");
                        __builder3.OpenElement(407, "div");
                        __builder3.AddAttribute(408, "class", "inbox-item-time");
                        // RelTime gives the row's age, rounded down, from its UTC creation time.
                        __builder3.AddContent(409, RelTime(item.CreatedAt));
                        __builder3.CloseElement();
                        __builder3.CloseElement();
                    }
                }
                // The pager appears only when the matches exceed one page of 50; for 120 matches
                // on page 1 the label reads "51–100 of 120".
                if (_totalMatching > _pageSize) {
                    __builder3.OpenElement(410, "div");
                    __builder3.AddAttribute(411, "class", "inbox-pager");
                    __builder3.OpenElement(412, "button");
                    __builder3.AddAttribute(413, "class", "btn btn-sm");
                    __builder3.AddAttribute(414, "disabled", !HasPrevPage);
                    // GoToPageAsync clamps its argument, so these buttons cannot move outside 0 to
                    // the last page even though the disabled flags are checked only at render
                    // time.
                    __builder3.AddAttribute(415, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_page - 1)));
                    __builder3.AddAttribute(416, "title", "Previous page");
                    __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(417);
                    __builder3.AddComponentParameter(418, "Name", "chevL");
                    __builder3.AddComponentParameter(419, "Size", 12);
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(420, "\r\n                            ");
                    __builder3.OpenElement(421, "span");
                    __builder3.AddAttribute(422, "class", "inbox-pager-label");
                    __builder3.AddContent(423, PageStart);
                    __builder3.AddMarkupContent(424, "–");
                    __builder3.AddContent(425, PageEnd);
                    __builder3.AddContent(426, " of ");
                    __builder3.AddContent(427, _totalMatching);
                    __builder3.CloseElement();
                    __builder3.AddMarkupContent(428, "\r\n                            ");
                    __builder3.OpenElement(429, "button");
                    __builder3.AddAttribute(430, "class", "btn btn-sm");
                    __builder3.AddAttribute(431, "disabled", !HasNextPage);
                    __builder3.AddAttribute(432, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => GoToPageAsync(_page + 1)));
                    __builder3.AddAttribute(433, "title", "Next page");
                    __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(434);
                    __builder3.AddComponentParameter(435, "Name", "chevR");
                    __builder3.AddComponentParameter(436, "Size", 12);
                    __builder3.CloseComponent();
                    __builder3.CloseElement();
                    __builder3.CloseElement();
                }
            }
            ));
            __builder2.AddAttribute(437, "Detail", (RenderFragment)((__builder3) => {
                if (_selected is not null) {
                    // The body fragment is built only with a selection; RenderDetailBody also
                    // returns early when _selected is null.
                    __builder3.AddContent(438, RenderDetailBody());
                }
                else {
                    __builder3.OpenElement(439, "div");
                    __builder3.AddAttribute(440, "class", "ld-empty");
                    __builder3.OpenComponent<ValraVan.UI.Kit.GfIcon>(441);
                    __builder3.AddComponentParameter(442, "Name", "inbox");
                    __builder3.AddComponentParameter(443, "Size", 28);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(444, "\r\n                        ");
                    __builder3.AddMarkupContent(445, "<div>Select an item to view details</div>");
                    __builder3.CloseElement();
                }
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
        }
        ));
        __builder.AddAttribute(446, "ErrorContent", (RenderFragment<Exception>)((ex) => (__builder2) => {
            __builder2.OpenElement(447, "div");
            __builder2.AddAttribute(448, "class", "card");
            __builder2.AddAttribute(449, "style", "padding:14px;margin:16px;color:var(--danger-text)");
            __builder2.AddMarkupContent(450, "\r\n            An error occurred loading this page.\r\n            ");
            __builder2.OpenElement(451, "button");
            __builder2.AddAttribute(452, "class", "btn btn-sm");
            // Recover makes the boundary render its child content again; the page's own state
            // fields are not reset.
            __builder2.AddAttribute(453, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _errorBoundary?.Recover(); }));
            __builder2.AddContent(454, "Retry");
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        __builder.AddComponentReferenceCapture(455, (__value) => {
            _errorBoundary = (Microsoft.AspNetCore.Components.Web.ErrorBoundary)__value;
        }
        );
        __builder.CloseComponent();
    }

    // Approval-mode detail view ----------------------------------------

    private bool SelectedIsApproval => UiInboxApproval.IsApproval(_selected);
    /// <summary>
    /// Shows "100+" when the timeline is full, because LoadTimelineAsync requests at most 100
    /// entries, so more may exist on the server.
    /// </summary>
    private string TimelineCountLabel =>
        _timelineItems.Count >= 100 ? "100+" : _timelineItems.Count.ToString();

    /// <summary>
    /// Returns the tab's CSS class, adding "active" to the one matching _detailTab.
    /// </summary>
    private string DetailTabCls(string tab) => _detailTab == tab ? "tab active" : "tab";

    /// <summary>
    /// The POV request is ignored while one is pending or nothing is selected. The item id is
    /// captured before the await, and the answer, or a failure turned into an Ok: false result
    /// carrying the exception message, is stored only if that item is still selected. _povForItemId
    /// records which item the answer belongs to.
    /// </summary>
    private async Task AskAgentPovAsync()
    {
        if (_selected is null || _povLoading) return;
        var askedFor = _selected.Id;
        _povLoading = true;
        try
        {
            // The call awaits while the user may pick another row; the id comparison below is what
            // keeps one item's assessment from appearing on another.
            var pov = await AgentPov.AskAsync(askedFor);
            // Discard if the operator switched items while we waited.
            if (_selected?.Id == askedFor)
            {
                _pov = pov;
                _povForItemId = askedFor;
            }
        }
        catch (Exception ex)
        {
            if (_selected?.Id == askedFor)
            {
                // A failure is stored as a result rather than rethrown, so the panel shows the
                // message in muted text with an "Ask again" button.
                _pov = new UiAgentPov(
                    Ok: false,
                    Assessment: null,
                    SuggestedAction: null,
                    Urgency: null,
                    Error: ex.Message);
                _povForItemId = askedFor;
            }
        }
        finally { _povLoading = false; }
    }

    // Rendering helpers --------------------------------------------------

    /// <summary>Priority→CSS class for the item row's left rail (.inbox-item-prio).</summary>
    private static string PrioRail(string? p) => p?.ToLowerInvariant() switch
    {
        "urgent" or "critical" => "high",
        "high" => "med",
        _ => "low",
    };

    /// <summary>Status→chip class (acknowledged/completed → success, rejected → danger, pending_approval → info, deferred → plain, else warn).</summary>
    private static string StatusChipCls(string? s) => s?.ToLowerInvariant() switch
    {
        "acknowledged" or "completed" => "success",
        "rejected" => "danger",
        "pending_approval" => "info",
        "deferred" => "",
        _ => "warn",
    };

    /// <summary>Status→chip-dot background.</summary>
    private static string StatusDotColor(string? s) => s?.ToLowerInvariant() switch
    {
        "acknowledged" or "completed" => "var(--success)",
        "rejected" => "var(--danger)",
        "deferred" => "var(--text-3)",
        _ => "var(--warn)",
    };

    /// <summary>
    /// Treats the stored value as UTC whatever its Kind, converts it to the process's local time
    /// zone, and formats it with the current culture's short date and time pattern "g".
    /// </summary>
    private static string AbsTime(DateTime utc)
    {
        var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        return local.ToString("g");
    }

    /// <summary>Display name for an actor id, resolving the current user to their own identity.</summary>
    private string Who(string? actor) =>
        InboxActors.Display(actor, Identity.UserId, Identity.Email, Identity.DisplayName);

    /// <summary>
    /// Short relative age for row meta line — "12m" / "3h" / "2d". Rounds down.
    /// </summary>
    private static string RelTime(DateTime t)
    {
        // Truncates instead of rounding: 59.9 minutes gives "59m", 90 minutes gives "1h", and 47
        // hours gives "1d". A timestamp in the future gives a negative difference, which is under
        // one minute and so prints "now".
        var diff = DateTime.UtcNow - DateTime.SpecifyKind(t, DateTimeKind.Utc);
        if (diff.TotalMinutes < 1) return "now";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes}m";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours}h";
        return $"{(int)diff.TotalDays}d";
    }

    /// <summary>Time remaining until a snoozed item resurfaces — "resurfaces in 2h".</summary>
    private static string ResurfaceCountdown(DateTime untilUtc)
    {
        // Truncates like RelTime: 2 hours 40 minutes left gives "resurfaces in 2h", 30 seconds
        // gives "resurfaces <1m", and a time already passed gives "due".
        var diff = DateTime.SpecifyKind(untilUtc, DateTimeKind.Utc) - DateTime.UtcNow;
        if (diff.TotalSeconds <= 0) return "due";
        if (diff.TotalMinutes < 1) return "resurfaces <1m";
        if (diff.TotalMinutes < 60) return $"resurfaces in {(int)diff.TotalMinutes}m";
        if (diff.TotalHours < 24) return $"resurfaces in {(int)diff.TotalHours}h";
        return $"resurfaces in {(int)diff.TotalDays}d";
    }

    /// <summary>
    /// The "All …" options post an empty string, and an emptied search box does too; this maps
    /// both, and a null value, to null, which is the no-filter value in every filter field.
    /// </summary>
    private static string? EmptyToNull(object? v)
    {
        var s = v?.ToString();
        return string.IsNullOrEmpty(s) ? null : s;
    }

    /// <summary>
    /// The fourth applied-query value, alongside the source, kind and view values declared near the
    /// query parameters; AdoptQueryFilter writes all four together.
    /// </summary>
    private string? _appliedQuerySubtype;

    #region queue views

    /// <summary>Friendly folder label — "Source / Kind / Subtype" for whichever parts are present (Monitors folder).</summary>
    private string FolderLabel
    {
        // Joins only the non-empty folder fields: source "a", empty kind and tag "c" give "a / c".
        get
        {
            var parts = new List<string>(3);
            if (!string.IsNullOrEmpty(_filterSource)) parts.Add(_filterSource!);
            if (!string.IsNullOrEmpty(_filterKind)) parts.Add(_filterKind!);
            if (!string.IsNullOrEmpty(_filterCanonicalTag)) parts.Add(_filterCanonicalTag!);
            return string.Join(" / ", parts);
        }
    }

    #endregion

    #region filter / paging / views

    /// <summary>
    /// Used by every filter change; it also clears the bulk notice, but leaves _error and the count
    /// chips as they were.
    /// </summary>
    private Task ReloadFirstPageAsync()
    {
        _page = 0;
        _bulkNotice = null;
        return LoadItemsAsync();
    }

    private Task GoToPageAsync(int page)
    {
        // The last page index is (total - 1) / 50 with integer division: 120 matches give 2, and 0
        // matches give 0. Requests outside the range are clamped, so 5 becomes 2 and -1 becomes 0.
        var lastPage = _totalMatching == 0 ? 0 : (_totalMatching - 1) / _pageSize;
        _page = Math.Clamp(page, 0, lastPage);
        return LoadItemsAsync();
    }

    /// <summary>
    /// For page 2 of 120 matches, PageStart is 101 and PageEnd is min(150, 120) = 120; HasNextPage
    /// checks 150 &lt; 120, which is false.
    /// </summary>
    private int PageStart => _totalMatching == 0 ? 0 : _page * _pageSize + 1;
    private int PageEnd => Math.Min((_page + 1) * _pageSize, _totalMatching);
    private bool HasPrevPage => _page > 0;
    private bool HasNextPage => (_page + 1) * _pageSize < _totalMatching;

    /// <summary>
    /// Loads the saved views applicable on this page — enabled <c>View</c> rules — and counts the
    /// other enabled rules that shape the inbox. Loaded once; a load failure leaves the list empty
    /// but keeps the page.
    /// </summary>
    private async Task LoadViewsAsync()
    {
        // A single ListAsync call supplies both the enabled View rules offered as saved views and
        // the count of other enabled rules shown in the shaping disclosure.
        try
        {
            var rules = await RuleService.ListAsync();
            // The rule type comparison is ordinal and case-sensitive, so only the exact text
            // "View" counts as a saved view; disabled rules of any type are ignored.
            _views = rules.Where(r => r.RuleType == "View" && r.Enabled).ToList();
            _shapingRuleCount = rules.Count(r => r.Enabled && r.RuleType != "View");
        }
        catch (Exception ex)
        {
            // On failure _views stays empty and _shapingRuleCount stays 0, so a ?view= link falls
            // back to folder handling and the shaping disclosure is hidden.
            Logger.LogWarning(ex, "Failed to load inbox views; a ?view= link will not resolve");
        }
    }

    /// <summary>
    /// Exact ordinal name match; if several enabled views share a name, the first in the service's
    /// order wins.
    /// </summary>
    private UiInboxRule? FindView(string? name) =>
        string.IsNullOrWhiteSpace(name)
            ? null
            : _views.FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));

    /// <summary>Adopt a view's whole filter; <c>null</c> leaves the view and clears every slot.</summary>
    private void AdoptView(UiInboxRule? view)
    {
        // The view name drives the banner, and the rule is kept for its tooltip; passing null
        // clears both.
        _activeViewName = view?.Name;
        _appliedView = view;
        // The filter is null both for a null view and for a view without ViewFilter; either way
        // every slot below ends up cleared, which is how leaving a view resets status to "all".
        var filter = view?.ViewFilter;
        _filterSource = NullToEmptyClear(filter?.Source);
        _filterKind = NullToEmptyClear(filter?.Kind);
        _filterCanonicalTag = NullToEmptyClear(filter?.CanonicalTag);
        _filterStatus = NullToEmptyClear(filter?.Status);
        _filterPriority = NullToEmptyClear(filter?.Priority);
        _filterContentType = NullToEmptyClear(filter?.ContentType);
        // The shaping fields are copied as-is rather than through NullToEmptyClear, so a view's
        // whitespace expression is kept here, and HasAnyFilter then ignores it.
        _filterRows = filter?.Rows;
        _filterLatestPerThread = filter?.LatestPerThread ?? false;
        _filterExcludeContentTypes = filter?.ExcludeContentTypes;
        _filterExpression = filter?.Expression;
    }

    /// <summary>
    /// Blank or whitespace-only slots become null so they mean "no filter" rather than a filter for
    /// an empty string.
    /// </summary>
    private static string? NullToEmptyClear(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s;

    private static string ViewTitle(UiInboxRule? v)
    {
        var filter = v?.ViewFilter;
        // A view without a filter, or one whose description is "all", is labelled "all items" in
        // the banner tooltip.
        if (filter is null) return "all items";
        var text = filter.Describe();
        return text == "all" ? "all items" : text;
    }

    /// <summary>
    /// Both "clear" chips use this; navigating to the bare path drops every query parameter, and
    /// OnParametersSetAsync reapplies the now-empty values.
    /// </summary>
    private void ClearSourceKindFilter() => Nav.NavigateTo("/inbox");

    // Rows without an aggregate key are legacy rows and take no bulk actions.
    private IEnumerable<UiInboxItem> Selectable => _items.Where(i => !string.IsNullOrEmpty(i.AggregateKey));

    /// <summary>
    /// False when the page has no selectable rows, so a page of only keyless rows never shows the
    /// select-all box as checked.
    /// </summary>
    private bool AllSelectable => Selectable.Any() && Selectable.All(i => _checkedIds.Contains(i.Id));

    private bool SomeSelected => _checkedIds.Count > 0;

    /// <summary>
    /// Blazor cannot bind a checkbox's indeterminate state, so after each render this computes
    /// whether some but not all selectable rows are checked and pushes that through JS. For
    /// example, 2 of 3 checked gives true, and 3 of 3 gives false.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The select-all box shows a half tick when only some rows are checked; the
        // indeterminate state is DOM-only, so it is pushed through JS interop.
        var halfTicked = _checkedIds.Count > 0 && SomeSelected && !AllSelectable;
        // With nothing checked the select-all box is not rendered, so there is nothing to update;
        // resetting the flag means a newly shown box with a partial selection gets its state
        // pushed.
        if (_checkedIds.Count == 0)
        {
            _selectAllHalfTicked = false;
            return;
        }
        // Skips the interop call when the state matches what was last pushed, except on the first
        // render.
        if (halfTicked == _selectAllHalfTicked && !firstRender) return;
        _selectAllHalfTicked = halfTicked;
        // Calls a browser-side helper under the gfUi object, passing the captured checkbox and the
        // flag.
        await JS.InvokeVoidAsync("gfUi.setIndeterminate", _selectAllBox, halfTicked);
    }

    private void ToggleAll()
    {
        // When every selectable row is checked, the box clears the whole set; otherwise it adds
        // every selectable row and keeps existing checks.
        if (AllSelectable)
        {
            _checkedIds.Clear();
            return;
        }
        foreach (var item in Selectable)
            _checkedIds.Add(item.Id);
    }

    private void ToggleChecked(string id)
    {
        // HashSet.Add returns false for an id already present, which turns the single call into a
        // toggle.
        if (!_checkedIds.Add(id))
            _checkedIds.Remove(id);
    }

    /// <summary>
    /// Runs the operation for each checked row one after another and counts successes and failures,
    /// so one refusal does not stop the batch. Afterwards it clears the selection, reloads the page
    /// and the counts, and sets a notice whose colour reflects any failure.
    /// </summary>
    private async Task BulkAsync(Func<string, Task> op, string verb)
    {
        _bulkBusy = true;
        var ok = 0;
        var failed = 0;
        try
        {
            // Targets are taken from the current page and limited to rows with an aggregate key,
            // then copied to a list so the later reload cannot change the loop.
            var targets = _items
                .Where(i => _checkedIds.Contains(i.Id) && !string.IsNullOrEmpty(i.AggregateKey))
                .ToList();
            foreach (var target in targets)
            {
                try
                {
                    // The operation receives the aggregate key, not the row id; the null-forgiving
                    // operator relies on the key check in the target filter above.
                    await op(target.AggregateKey!);
                    ok++;
                }
                catch
                {
                    failed++;
                }
            }
            // Checks are cleared before reloading because rows that were acted on may leave the
            // filtered page.
            _checkedIds.Clear();
            await LoadItemsAsync();
            await UpdateStatsAsync();
            // With five targets where four succeed, the notice reads "Acknowledged 4 item(s); 1
            // refused (workflow-bound or failed)." in red; with no failures it reads "Acknowledged
            // 5 item(s)." in green.
            _bulkNotice = failed > 0
                ? $"{verb} {ok} item(s); {failed} refused (workflow-bound or failed)."
                : $"{verb} {ok} item(s).";
            _bulkNoticeIsError = failed > 0;
        }
        finally
        {
            _bulkBusy = false;
            // Called explicitly because the bulk buttons' callbacks re-render only after the whole
            // task finishes, and this also covers the early exit when the try block throws.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Decides the empty-state wording. A Rows value of "Aggregates", compared case-insensitively,
    /// does not count as a filter, while any other rows mode, an expression, excluded types or
    /// latest-per-thread do. The default "pending" status alone already makes this true.
    /// </summary>
    private bool HasAnyFilter =>
        _filterStatus is not null
        || _filterPriority is not null
        || _filterContentType is not null
        || !string.IsNullOrEmpty(_filterSource)
        || !string.IsNullOrEmpty(_filterKind)
        || !string.IsNullOrEmpty(_filterCanonicalTag)
        || !string.IsNullOrEmpty(_filterQuery)
        || _filterLatestPerThread
        || !string.IsNullOrWhiteSpace(_filterExpression)
        || _filterExcludeContentTypes is { Count: > 0 }
        || (!string.IsNullOrEmpty(_filterRows) && !string.Equals(_filterRows, "Aggregates", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The search text is combined with any active view, so unlike the dropdowns it does not leave
    /// the view.
    /// </summary>
    private Task OnFilterChanged_Query(string? value)
    {
        _filterQuery = value;
        return ReloadFirstPageAsync();
    }

    private Task OnFilterChanged_Status(string? value)
    {
        // Changing a visible dropdown leaves the view: its name and hidden shaping parts are
        // dropped, but the other dropdown values the view set stay in place.
        DropTheViewsHiddenParts();
        _filterStatus = value;
        return ReloadFirstPageAsync();
    }

    private Task OnFilterChanged_Priority(string? value)
    {
        DropTheViewsHiddenParts();
        _filterPriority = value;
        return ReloadFirstPageAsync();
    }

    private Task OnFilterChanged_ContentType(string? value)
    {
        DropTheViewsHiddenParts();
        _filterContentType = value;
        return ReloadFirstPageAsync();
    }

    /// <summary>Leave the active view: drop its name and the shaping parts no dropdown shows.</summary>
    private void DropTheViewsHiddenParts()
    {
        // Only the parts no control shows are cleared here; folder, status, priority and content
        // type keep their current values so the visible controls still match the query.
        _activeViewName = null;
        _appliedView = null;
        _filterRows = null;
        _filterLatestPerThread = false;
        _filterExcludeContentTypes = null;
        _filterExpression = null;
    }

    /// <summary>
    /// Unknown chip names are never lit.
    /// </summary>
    private bool IsChipActive(string chip) => chip switch
    {
        "active" => _filterStatus == ActiveStatusSentinel,
        "pending" => _filterStatus == "pending",
        "critical" => _filterPriority == DangerPriority,
        "approval" => _filterContentType == ApprovalContent,
        _ => false,
    };

    /// <summary>
    /// Chips toggle their own slot between the sentinel or status and null. Active and Pending
    /// share the status slot, so lighting Pending while Active is lit replaces it, while Critical
    /// and Approval sit in separate slots and combine with either. Every toggle leaves any adopted
    /// view and restarts at page 0.
    /// </summary>
    private Task ToggleChipAsync(string chip)
    {
        DropTheViewsHiddenParts();
        switch (chip)
        {
            case "active":
                _filterStatus = _filterStatus == ActiveStatusSentinel ? null : ActiveStatusSentinel;
                break;
            case "pending":
                _filterStatus = _filterStatus == "pending" ? null : "pending";
                break;
            case "critical":
                _filterPriority = _filterPriority == DangerPriority ? null : DangerPriority;
                break;
            case "approval":
                _filterContentType = _filterContentType == ApprovalContent ? null : ApprovalContent;
                break;
        }
        return ReloadFirstPageAsync();
    }

    #endregion

    #region selection / detail

    /// <summary>
    /// Selects the approval named by ?approval= once the first page is loaded. It tries the current
    /// page first, then the approval's correlation thread, and only logs if neither contains it;
    /// both a miss and a lookup failure leave the page without a selection.
    /// </summary>
    private async Task TrySelectDeepLinkApprovalAsync()
    {
        var reqId = DeepLinkApprovalId;
        if (string.IsNullOrWhiteSpace(reqId) || _userId is null || _tenantId is null)
            return;

        try
        {
            // Matches by the approval request id derived from each row, using ordinal comparison.
            var match = _items.FirstOrDefault(i =>
                string.Equals(UiInboxApproval.ApprovalRequestId(i), reqId, StringComparison.Ordinal));
            if (match is null)
            {
                // Not on the current page: look it up by the approval's correlation thread.
                var related = await InboxService.GetRelatedAsync(
                    UiInboxApproval.ApprovalCorrelationId(reqId), string.Empty, _userId, _tenantId);
                match = related.FirstOrDefault(i => UiInboxApproval.IsApproval(i));
            }
            if (match is not null)
            {
                await SelectItemAsync(match);
                return;
            }
            Logger.LogInformation("Deep-link approval {RequestId} not found in inbox scope (resolved/expired or not the caller's)", reqId);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to resolve deep-link approval {RequestId}", reqId);
        }
    }

    /// <summary>
    /// Clears the selection and its detail data; the POV, the open tab and the action messages
    /// stay, but the POV is shown only for a matching item id, so an old answer does not reappear
    /// on another item.
    /// </summary>
    private void CloseDetail()
    {
        _selected = null;
        _selectedAggregate = null;
        _timelineItems = [];
        _auditEvents = [];
        _relatedItems = [];
    }

    /// <summary>
    /// Lets synchronous handlers, such as row clicks, key presses and related-item clicks, start a
    /// selection without awaiting it; the handler returns before the item and its detail data have
    /// loaded.
    /// </summary>
    private async void SelectItem(UiInboxItem item)
    {
        await SelectItemAsync(item);
    }

    private void OnRowKeyDown(KeyboardEventArgs e, UiInboxItem item)
    {
        // Enter and Space open the focused row; Escape closes the detail.
        switch (e.Key)
        {
            case "Enter":
            case " ":
                SelectItem(item);
                break;
            case "ArrowDown":
            case "ArrowUp":
                // Arrow keys move relative to the selected row; if that row is not on the current
                // page, they move relative to the focused row. With the selection at index 4,
                // ArrowDown opens index 5, and at either end of the page nothing happens.
                var index = IndexOfItem(_selected?.Id);
                if (index < 0)
                    index = IndexOfItem(item.Id);
                var next = e.Key == "ArrowDown" ? index + 1 : index - 1;
                if (next >= 0 && next < _items.Count)
                    SelectItem(_items[next]);
                break;
            case "Escape":
                CloseDetail();
                break;
        }
    }

    /// <summary>
    /// Linear search by id over the current page; a null id or an id not on the page gives -1.
    /// </summary>
    private int IndexOfItem(string? id)
    {
        if (id is null) return -1;
        for (var i = 0; i < _items.Count; i++)
        {
            if (_items[i].Id == id) return i;
        }
        return -1;
    }

    private async Task SelectItemAsync(UiInboxItem item)
    {
        // The tab resets only for a different id, and the knowledge count resets only when the
        // aggregate key or title also differs, because the related-experiences panel is keyed on
        // those values.
        if (_selected?.Id != item.Id)
        {
            _detailTab = "overview";
            if (_selected?.AggregateKey != item.AggregateKey || _selected?.Title != item.Title)
                _knowledgeCount = 0;
        }
        // The list snapshot is shown at once with an empty timeline and cleared aggregate and
        // messages, so the header renders immediately while the fetches below run.
        _selected = item;
        _selectedAggregate = null;
        _actionError = null;
        _actionMessage = null;
        _timelineItems = [];
        StateHasChanged();

        if (_userId is not null && _tenantId is not null)
        {
            try
            {
                // Re-reads the item so the detail shows current data; the fresh copy replaces the
                // snapshot only if the user has not selected another row meanwhile.
                var fresh = await InboxService.GetByIdAsync(item.Id, _userId, _tenantId);
                if (fresh is not null && _selected?.Id == item.Id)
                    _selected = fresh;
            }
            catch (Exception ex)
            {
                // A failed re-read is logged and the list snapshot stays selected; the detail
                // loads below still run.
                Logger.LogWarning(ex, "Failed to re-fetch inbox item {ItemId} on select; using list snapshot", item.Id);
            }
            // Stops if another row was selected during the re-read, so that selection's own loads
            // are not overwritten.
            if (_selected?.Id != item.Id) return;
            // The loads run in sequence and each checks the selection again before storing; the
            // timeline comes first because the header's escalation banner and tab counts depend on
            // it.
            await LoadTimelineAsync(item.Id);
            await LoadAuditAsync(_selected);
            await LoadRelatedAsync(_selected);
            await ReloadSelectedAggregateAsync();
        }
        // Renders once all detail data is in place; this also covers callers, such as the key
        // handler, that do not await the selection.
        StateHasChanged();
    }

    /// <summary>
    /// A missing key clears the aggregate immediately. Otherwise the result, or null on failure, is
    /// stored only if the selection still has the same key, so a slow lookup cannot attach one
    /// aggregate to another item.
    /// </summary>
    private async Task ReloadSelectedAggregateAsync()
    {
        var key = _selected?.AggregateKey;
        if (key is not { Length: > 0 })
        {
            _selectedAggregate = null;
            StateHasChanged();
            return;
        }
        try
        {
            var aggregate = await Lifecycle.GetAggregateAsync(key);
            if (_selected?.AggregateKey == key)
                _selectedAggregate = aggregate;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to resolve aggregate {AggregateKey}; lifecycle buttons will be hidden", key);
            if (_selected?.AggregateKey == key)
                _selectedAggregate = null;
        }
        StateHasChanged();
    }

    private async Task LoadTimelineAsync(string itemId)
    {
        if (_userId is null || _tenantId is null)
            return;
        try
        {
            // Asks for at most 100 timeline entries; TimelineCountLabel shows "100+" when that
            // limit is reached.
            var timeline = await InboxService.GetTimelineAsync(itemId, _userId, _tenantId, 100);
            // Stored only when the item is still selected; a failure leaves the previous value,
            // which SelectItemAsync has already emptied.
            if (_selected?.Id == itemId)
                _timelineItems = timeline;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load timeline for {ItemId}; Timeline tab empty", itemId);
        }
    }

    private async Task LoadRelatedAsync(UiInboxItem item)
    {
        // Related items need a correlation id and a resolved scope; without them the list is
        // cleared and the header banner is hidden.
        if (string.IsNullOrEmpty(item.CorrelationId) || _userId is null || _tenantId is null)
        {
            _relatedItems = [];
            return;
        }
        try
        {
            // Passing the item's own id keeps it out of its related list.
            var related = await InboxService.GetRelatedAsync(item.CorrelationId, item.Id, _userId, _tenantId);
            if (_selected?.Id == item.Id)
                _relatedItems = related;
        }
        catch (Exception ex)
        {
            if (_selected?.Id == item.Id)
                _relatedItems = [];
            Logger.LogWarning(ex, "Failed to load related items for {Id}", item.Id);
        }
    }

    private async Task LoadAuditAsync(UiInboxItem item)
    {
        // Audit events are looked up by aggregate key under the "inbox-aggregate" resource type,
        // up to 100; keyless items have no audit log.
        var resourceId = item.AggregateKey;
        if (string.IsNullOrEmpty(resourceId))
        {
            _auditEvents = [];
            return;
        }
        try
        {
            var events = await AuditService.GetByResourceAsync("inbox-aggregate", resourceId, 100);
            if (_selected?.Id == item.Id)
                _auditEvents = events;
        }
        catch (Exception ex)
        {
            if (_selected?.Id == item.Id)
                _auditEvents = [];
            Logger.LogWarning(ex, "Failed to load audit events for {Key}; Audit tab empty", resourceId);
        }
    }

    /// <summary>
    /// After a lifecycle change: reload the list and keep the selection (re-fetched when it fell
    /// out of the current filter); close the detail when the item is gone.
    /// </summary>
    private async Task OnLifecycleChanged()
    {
        // After a lifecycle change the page is reloaded, and the selected item is kept if it is
        // still on the page or can be re-fetched by id, because it may have dropped out of the
        // filter (for example, a pending filter after an ack). If neither finds it, the detail
        // closes.
        var keepSelectedId = _selected?.Id;
        await LoadItemsAsync();
        if (keepSelectedId is not null)
        {
            var match = _items.FirstOrDefault(i => i.Id == keepSelectedId);
            if (match is null && _userId is not null && _tenantId is not null)
            {
                try
                {
                    match = await InboxService.GetByIdAsync(keepSelectedId, _userId, _tenantId);
                }
                catch (Exception ex)
                {
                    Logger.LogWarning(ex, "Re-fetch of inbox item {ItemId} after lifecycle change failed", keepSelectedId);
                }
            }
            if (match is not null)
            {
                // The new copy replaces the selection and all detail data is reloaded, because the
                // status, timeline and audit log may have changed with the lifecycle operation.
                _selected = match;
                await LoadTimelineAsync(match.Id);
                await LoadAuditAsync(match);
                await LoadRelatedAsync(match);
                await ReloadSelectedAggregateAsync();
                return;
            }
            // The item is neither on the page nor retrievable, so the detail is closed instead of
            // showing stale data.
            CloseDetail();
        }
        StateHasChanged();
    }

    private static string ActivityIcon(string? contentType) => contentType switch
    {
        "gf.activity.acked" => "check",
        "gf.activity.deferred" => "defer",
        "gf.activity.resolved" => "check",
        "gf.activity.reopened" => "refresh",
        "gf.activity.resurfaced" => "refresh",
        "gf.activity.escalated" => "alert",
        "gf.activity.deescalated" => "chevD",
        "gf.activity.commented" => "doc",
        "gf.activity.workflow_approved" => "check",
        "gf.activity.workflow_rejected" => "x",
        _ => "doc",
    };

    /// <summary>Who escalated the item to the caller (and their note), from the latest escalation activity.</summary>
    private (string By, string? Note)? LatestEscalation()
    {
        // Takes the last escalation activity in timeline order and reads its JSON payload; if
        // there is none, or the payload is not an object, there is no banner.
        var doc = _timelineItems
            .LastOrDefault(t => t.IsActivity && t.ContentType == "gf.activity.escalated")
            ?.ContentJson;
        if (doc is null) return null;
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object) return null;
        var target = root.TryGetProperty("target", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        // A payload without a string "target" yields no banner. A missing or empty "escalatedBy"
        // shows as "someone", and the note is optional.
        if (string.IsNullOrEmpty(target)) return null;
        var by = root.TryGetProperty("escalatedBy", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() : null;
        var note = root.TryGetProperty("note", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : null;
        return (string.IsNullOrEmpty(by) ? "someone" : by, note);
    }

    private async Task ExecuteOperation(UiInboxAction action)
    {
        // Runs one offered action for the selected item. The service's message or error is shown,
        // with default texts when either is null, and a thrown exception becomes an error line;
        // the list is not reloaded afterwards.
        if (_selected is null || _userId is null || _tenantId is null) return;
        _actionError = null;
        _actionMessage = null;
        _executing = true;
        try
        {
            var result = await InboxService.ExecuteOperationAsync(_selected.Id, _userId, _tenantId, action.Operation);
            if (result.Success)
                _actionMessage = result.Message ?? "Operation dispatched.";
            else
                _actionError = result.Error ?? "Operation failed.";
        }
        catch (Exception ex)
        {
            _actionError = "Action failed: " + ex.Message;
        }
        finally { _executing = false; }
    }

    /// <summary>
    /// Builds the pinned detail header: status, source and type chips, the title and meta line, an
    /// escalation banner, a related-items banner, the lifecycle and offered-action buttons, result
    /// messages and the tab strip. It assumes _selected is set, which the layout parameter
    /// guarantees.
    /// </summary>
    private RenderFragment RenderDetailHeader() => __builder =>
    {
        __builder.OpenElement(456, "div");
        __builder.AddAttribute(457, "class", "inbox-detail-hd");
        __builder.OpenElement(458, "div");
        __builder.AddAttribute(459, "class", "row");
        __builder.AddAttribute(460, "style", "gap:6px;flex-wrap:wrap");
        __builder.OpenElement(461, "span");
        // StatusChipCls maps acknowledged and completed to success, rejected to danger,
        // pending_approval to info, deferred to a plain chip, and anything else to warn.
        __builder.AddAttribute(462, "class", "chip " + StatusChipCls(_selected!.Status));
        __builder.AddMarkupContent(463, "<span class=\"chip-dot\"></span>");
        __builder.AddContent(464, string.IsNullOrEmpty(_selected.Status) ? "pending" : _selected.Status);
        __builder.CloseElement();
        if (!string.IsNullOrEmpty(_selected.Source)) {
            __builder.OpenElement(465, "span");
            __builder.AddAttribute(466, "class", "chip line");
            __builder.AddContent(467, _selected.Source);
            __builder.CloseElement();
            __builder.AddMarkupContent(468, "\n                    ");
            __builder.OpenComponent<ConnectionHealthBadge>(469);
            __builder.AddComponentParameter(470, "PluginKey", _selected.Source);
            __builder.CloseComponent();
        }
        __builder.OpenElement(471, "span");
        __builder.AddAttribute(472, "class", "chip");
        __builder.AddContent(473, _selected.ContentType);
        __builder.CloseElement();
        if (!string.IsNullOrEmpty(_selected.Category)) {
            __builder.OpenElement(474, "span");
            __builder.AddAttribute(475, "class", "chip");
            __builder.AddContent(476, _selected.Category);
            __builder.CloseElement();
        }
        __builder.AddMarkupContent(477, "<div class=\"spacer\"></div>\n                ");
        __builder.OpenElement(478, "span");
        __builder.AddAttribute(479, "class", "mono");
        __builder.AddAttribute(480, "style", "font-size:11px;color:var(--text-3)");
        __builder.AddContent(481, RelTime(_selected.CreatedAt));
        __builder.AddContent(482, " ago");
        __builder.CloseElement();
        __builder.AddMarkupContent(483, "\n                ");
        __builder.OpenElement(484, "button");
        __builder.AddAttribute(485, "class", "btn btn-sm");
        __builder.AddAttribute(486, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDetail));
        __builder.AddAttribute(487, "title", "Close preview");
        __builder.AddAttribute(488, "aria-label", "Close preview");
        __builder.AddAttribute(489, "style", "padding:2px 6px");
        __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(490);
        __builder.AddComponentParameter(491, "Name", "x");
        __builder.AddComponentParameter(492, "Size", 12);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(493, "\n            ");
        __builder.OpenElement(494, "h1");
        __builder.AddAttribute(495, "class", "inbox-detail-title");
        __builder.AddContent(496, _selected.Title);
        __builder.CloseElement();
        __builder.AddMarkupContent(497, "\n            ");
        __builder.OpenElement(498, "div");
        __builder.AddAttribute(499, "class", "inbox-detail-meta");
        __builder.OpenElement(500, "span");
        __builder.AddContent(501, _selected.Priority);
        __builder.AddMarkupContent(502, " · priority");
        __builder.CloseElement();
        if (!string.IsNullOrEmpty(_selected.Source)) {
            __builder.OpenElement(503, "span");
            __builder.AddContent(504, _selected.Source);
            __builder.AddMarkupContent(505, " · source");
            __builder.CloseElement();
        }
        __builder.OpenElement(506, "span");
        __builder.AddContent(507, "created ");
        __builder.AddContent(508, AbsTime(_selected.CreatedAt));
        __builder.CloseElement();
        if (_selected.Status == "deferred" && _selected.DeferredUntil is { } deferEnd) {
            __builder.OpenElement(509, "span");
            __builder.AddAttribute(510, "title", "Snoozed until " + AbsTime(deferEnd));
            __builder.AddContent(511, ResurfaceCountdown(deferEnd));
            __builder.CloseElement();
        }
        // The source link renders only for an absolute http or https URL, so other schemes stored
        // on the item are never turned into a link.
        if (!string.IsNullOrEmpty(_selected.SourceUrl)
            && Uri.TryCreate(_selected.SourceUrl, UriKind.Absolute, out var sourceUri)
            && (sourceUri.Scheme == Uri.UriSchemeHttp || sourceUri.Scheme == Uri.UriSchemeHttps)) {
            __builder.OpenElement(512, "a");
            __builder.AddAttribute(513, "href", _selected.SourceUrl);
            __builder.AddAttribute(514, "target", "_blank");
            // The link opens in a new tab with rel "noopener", so the opened page gets no handle
            // back to this window.
            __builder.AddAttribute(515, "rel", "noopener");
            __builder.AddContent(516, "open in source");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        var escalation = LatestEscalation();
        // The banner needs both an escalation activity in the loaded timeline and a current
        // escalation level above 0, so a de-escalated item does not show an older banner.
        if (escalation is { } esc && _selected.EscalationLevel > 0) {
            __builder.OpenElement(517, "div");
            __builder.AddAttribute(518, "class", "banner");
            __builder.AddAttribute(519, "style", "margin:8px 0");
            __builder.OpenElement(520, "span");
            __builder.AddAttribute(521, "class", "icon");
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(522);
            __builder.AddComponentParameter(523, "Name", "alert");
            __builder.AddComponentParameter(524, "Size", 13);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(525, "\n                    ");
            __builder.OpenElement(526, "div");
            __builder.AddMarkupContent(527, "<b>Escalated to you</b> by ");
            __builder.AddContent(528, esc.By);
            if (!string.IsNullOrEmpty(esc.Note)) {
                __builder.AddMarkupContent(529, "— ");
                __builder.AddContent(530, esc.Note);
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        if (_relatedItems.Count > 0) {
            __builder.OpenElement(531, "div");
            __builder.AddAttribute(532, "class", "banner");
            __builder.AddAttribute(533, "style", "margin:8px 0");
            __builder.OpenElement(534, "span");
            __builder.AddAttribute(535, "class", "icon");
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(536);
            __builder.AddComponentParameter(537, "Name", "link");
            __builder.AddComponentParameter(538, "Size", 13);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(539, "\n                    ");
            __builder.OpenElement(540, "div");
            __builder.AddAttribute(541, "class", "flex-1");
            __builder.AddMarkupContent(542, "<div class=\"uppercase-label mb-4\">Related (same thread)</div>");
            foreach (var r in _relatedItems) {
                __builder.OpenElement(543, "div");
                __builder.AddAttribute(544, "class", "row");
                __builder.AddAttribute(545, "style", "gap:6px;align-items:center;font-size:12px;cursor:pointer;padding:2px 0");
                // Clicking a related item selects it like a row, even when it is not on the
                // current list page.
                __builder.AddAttribute(546, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(r)));
                __builder.OpenElement(547, "span");
                __builder.AddAttribute(548, "class", "chip info fs-10");
                __builder.AddContent(549, r.Source);
                __builder.CloseElement();
                __builder.AddMarkupContent(550, "\n                                ");
                __builder.OpenElement(551, "span");
                __builder.AddAttribute(552, "style", "flex:1;overflow:hidden;text-overflow:ellipsis;white-space:nowrap");
                __builder.AddContent(553, r.Title);
                __builder.CloseElement();
                __builder.AddMarkupContent(554, "\n                                ");
                __builder.OpenElement(555, "span");
                __builder.AddAttribute(556, "class", "chip fs-10");
                __builder.AddContent(557, r.Status);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(558, "div");
        __builder.AddAttribute(559, "class", "inbox-detail-actions");
        // Status is lower-cased for the final-state check and shown as-is in the note; a null
        // status becomes an empty string, which is not final.
        var status = _selected.Status?.ToLowerInvariant() ?? "";
        var isFinal = status is "completed" or "rejected";
        var actions = _selected.OfferedActions;
        // Lifecycle buttons need either a resolved aggregate or an approval item;
        // InboxLifecycleButtons reports changes through OnLifecycleChanged, which reloads the list
        // and the selection.
        if (_selectedAggregate is not null || SelectedIsApproval) {
            __builder.OpenComponent<InboxLifecycleButtons>(560);
            __builder.AddComponentParameter(561, "Aggregate", _selectedAggregate);
            __builder.AddComponentParameter(562, "Item", _selected);
            __builder.AddComponentParameter(563, "OnChanged", EventCallback.Factory.Create(this, OnLifecycleChanged));
            __builder.CloseComponent();
        }
        // Completed or rejected items without an aggregate show a closing note, with the
        // resolution time when one is recorded.
        if (isFinal && _selectedAggregate is null) {
            __builder.OpenElement(564, "span");
            __builder.AddAttribute(565, "class", "muted fs-12");
            __builder.AddMarkupContent(566, "\n                        This item was ");
            __builder.AddContent(567, status);
            __builder.AddContent(568, _selected.ResolvedAt is { } resolvedAt ? " at " + AbsTime(resolvedAt) : "");
            __builder.AddMarkupContent(569, " — no further action available.\n                    ");
            __builder.CloseElement();
        }
        // Every action the item offers gets a button; all of them are disabled while any one runs.
        foreach (var action in actions) {
            __builder.OpenElement(570, "button");
            __builder.AddAttribute(571, "class", "btn");
            __builder.AddAttribute(572, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExecuteOperation(action)));
            __builder.AddAttribute(573, "disabled", _executing);
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(574);
            __builder.AddComponentParameter(575, "Name", "play");
            __builder.AddComponentParameter(576, "Size", 13);
            __builder.CloseComponent();
            __builder.AddContent(577, " ");
            __builder.AddContent(578, action.Label);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        if (!string.IsNullOrEmpty(_actionError)) {
            __builder.OpenElement(579, "div");
            __builder.AddAttribute(580, "style", "margin-top:8px;font-size:12px;color:var(--danger-text)");
            __builder.AddContent(581, _actionError);
            __builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(_actionMessage)) {
            __builder.OpenElement(582, "div");
            __builder.AddAttribute(583, "style", "margin-top:8px;font-size:12px;color:var(--success-text)");
            __builder.AddContent(584, _actionMessage);
            __builder.CloseElement();
        }
        __builder.OpenElement(585, "div");
        __builder.AddAttribute(586, "class", "tabs");
        __builder.AddAttribute(587, "style", "margin-top:12px;margin-bottom:-12px");
        __builder.OpenElement(588, "button");
        __builder.AddAttribute(589, "class", DetailTabCls("overview"));
        __builder.AddAttribute(590, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _detailTab = "overview"));
        __builder.AddContent(591, "Overview");
        __builder.CloseElement();
        // The Timeline tab appears only once entries have loaded; if _detailTab is "timeline"
        // while the list is empty, the body shows only the header line.
        if (_timelineItems.Count > 0) {
            __builder.OpenElement(592, "button");
            __builder.AddAttribute(593, "class", DetailTabCls("timeline"));
            __builder.AddAttribute(594, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _detailTab = "timeline"));
            __builder.AddContent(595, "Timeline ");
            __builder.OpenElement(596, "span");
            __builder.AddAttribute(597, "class", "count");
            __builder.AddContent(598, TimelineCountLabel);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        // The Knowledge tab count arrives through OnLoaded from RelatedExperiencesPanel, which the
        // body renders on every tab, so the tab can appear before it is ever opened.
        if (_knowledgeCount > 0) {
            __builder.OpenElement(599, "button");
            __builder.AddAttribute(600, "class", DetailTabCls("knowledge"));
            __builder.AddAttribute(601, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _detailTab = "knowledge"));
            __builder.AddContent(602, "Knowledge ");
            __builder.OpenElement(603, "span");
            __builder.AddAttribute(604, "class", "count");
            __builder.AddContent(605, _knowledgeCount);
            __builder.CloseElement();
            __builder.CloseElement();
        }
        __builder.OpenElement(606, "button");
        __builder.AddAttribute(607, "class", DetailTabCls("audit"));
        __builder.AddAttribute(608, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _detailTab = "audit"));
        __builder.AddContent(609, "Audit");
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    };

    /// <summary>
    /// Renders the body for the active tab. Overview shows the summary, tags, type-specific
    /// content, the workflow panel, the agent POV and the raw payload; Timeline lists activities
    /// and presented entries; Audit lists item facts and the action log. The related-experiences
    /// panel follows every tab.
    /// </summary>
    private RenderFragment RenderDetailBody() => __builder =>
    {
        if (_selected is null) return;
        __builder.OpenElement(610, "div");
        __builder.AddAttribute(611, "class", "inbox-detail-body");
        if (_detailTab == "overview") {
            // A registered presenter renders the summary itself.
            if (!string.IsNullOrEmpty(_selected.Summary) && InboxPresenters.Find(_selected.ContentType) is null) {
                __builder.OpenElement(612, "div");
                __builder.AddAttribute(613, "style", "font-size:13px;line-height:1.55;color:var(--text-2);margin-bottom:14px");
                __builder.AddContent(614, _selected.Summary);
                __builder.CloseElement();
            }
            if (_selected.Tags.Count > 0) {
                __builder.OpenElement(615, "div");
                __builder.AddAttribute(616, "class", "row");
                __builder.AddAttribute(617, "style", "flex-wrap:wrap;gap:4px;margin-bottom:14px");
                foreach (var tag in _selected.Tags) {
                    __builder.OpenElement(618, "span");
                    __builder.AddAttribute(619, "class", "tag");
                    __builder.AddContent(620, tag);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.AddContent(621, RenderContent());
            // The workflow panel gets the aggregate key and is kept as _casePanel through the
            // reference capture.
            __builder.OpenComponent<WorkflowDetailPanel>(622);
            __builder.AddComponentParameter(623, "AggregateKey", _selected.AggregateKey);
            __builder.AddComponentReferenceCapture(624, (__value) => {
                _casePanel = (WorkflowDetailPanel)__value;
            }
            );
            __builder.CloseComponent();
            __builder.OpenElement(625, "div");
            __builder.AddAttribute(626, "style", "margin-top:14px");
            __builder.AddMarkupContent(627, "<div class=\"uppercase-label mb-10\">Agent POV</div>");
            // An answer is shown only while its recorded item id equals the selection; otherwise
            // the first-ask button is shown instead.
            if (_povForItemId == _selected.Id && _pov is not null) {
                if (_pov.Ok) {
                    __builder.OpenElement(628, "div");
                    __builder.AddAttribute(629, "style", "font-size:13px;line-height:1.55");
                    __builder.AddContent(630, _pov.Assessment);
                    __builder.CloseElement();
                    if (!string.IsNullOrWhiteSpace(_pov.SuggestedAction)) {
                        __builder.OpenElement(631, "div");
                        __builder.AddAttribute(632, "class", "row");
                        __builder.AddAttribute(633, "style", "gap:6px;margin-top:6px;align-items:center");
                        __builder.OpenElement(634, "span");
                        __builder.AddAttribute(635, "class", "chip accent fs-10");
                        // The urgency chip appears only with a suggested action, and a missing
                        // urgency is shown as "low".
                        __builder.AddContent(636, _pov.Urgency ?? "low");
                        __builder.CloseElement();
                        __builder.AddMarkupContent(637, "\n                                    ");
                        __builder.OpenElement(638, "span");
                        __builder.AddAttribute(639, "style", "font-size:12px;color:var(--text-2)");
                        __builder.AddContent(640, _pov.SuggestedAction);
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                }
                else {
                    __builder.OpenElement(641, "div");
                    __builder.AddAttribute(642, "class", "muted");
                    __builder.AddAttribute(643, "style", "font-size:12px");
                    __builder.AddContent(644, _pov.Error);
                    __builder.CloseElement();
                }
                __builder.OpenElement(645, "button");
                __builder.AddAttribute(646, "class", "btn mt-8");
                __builder.AddAttribute(647, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskAgentPovAsync));
                __builder.AddAttribute(648, "disabled", _povLoading);
                __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(649);
                __builder.AddComponentParameter(650, "Name", "spark");
                __builder.AddComponentParameter(651, "Size", 13);
                __builder.CloseComponent();
                __builder.AddContent(652, " ");
                __builder.AddContent(653, _povLoading ? "Asking…" : "Ask again");
                __builder.CloseElement();
            }
            else {
                __builder.OpenElement(654, "button");
                __builder.AddAttribute(655, "class", "btn");
                __builder.AddAttribute(656, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AskAgentPovAsync));
                __builder.AddAttribute(657, "disabled", _povLoading);
                __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(658);
                __builder.AddComponentParameter(659, "Name", "spark");
                __builder.AddComponentParameter(660, "Size", 13);
                __builder.CloseComponent();
                __builder.AddContent(661, " ");
                __builder.AddContent(662, _povLoading ? "Asking…" : "Ask the agent");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // The raw payload is pretty-printed inside a collapsed details element, and only when
            // the item carries JSON content.
            if (_selected.ContentJson is not null) {
                __builder.OpenElement(663, "details");
                __builder.AddAttribute(664, "style", "margin-top:14px");
                __builder.AddMarkupContent(665, "<summary class=\"uppercase-label\" style=\"cursor:default\">Raw event payload</summary>\n                        ");
                __builder.OpenElement(666, "pre");
                __builder.AddAttribute(667, "class", "code mt-8");
                __builder.AddContent(668, FormatJson(_selected.ContentJson));
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }
        else if (_detailTab == "timeline") {
            // Counts entries flagged as new since the thread was last seen; the badge appears only
            // when that count is above 0.
            var newCount = _timelineItems.Count(t => t.IsNewSinceSeen);
            __builder.OpenElement(669, "div");
            __builder.AddAttribute(670, "class", "uppercase-label mb-10");
            __builder.AddMarkupContent(671, "\n                    Timeline · ");
            __builder.AddContent(672, TimelineCountLabel);
            __builder.AddMarkupContent(673, " entries\n");
            if (newCount > 0) {
                __builder.OpenElement(674, "span");
                __builder.AddAttribute(675, "title", "Events that arrived since you last acknowledged this thread — clears when you Ack it again");
                __builder.AddAttribute(676, "style", "margin-left:6px;background:var(--accent);color:#fff;border-radius:8px;padding:1px 7px;font-size:10px;font-weight:600");
                __builder.AddContent(677, newCount);
                __builder.AddContent(678, " new since seen");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            foreach (var entry in _timelineItems) {
                // Lifecycle activities render inline with an icon from ActivityIcon and an accent
                // border when new; any other entry is drawn by PresentedTimelineEntry with its
                // absolute time.
                if (entry.IsActivity) {
                    __builder.OpenElement(679, "div");
                    __builder.AddAttribute(680, "style", "padding:8px 0 8px 10px;border-bottom:1px solid var(--divider);border-left:2px solid " + (entry.IsNewSinceSeen ? "var(--accent)" : "var(--text-3)") + ";margin-left:-2px");
                    __builder.OpenElement(681, "div");
                    __builder.AddAttribute(682, "class", "row");
                    __builder.AddAttribute(683, "style", "gap:8px;align-items:center");
                    __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(684);
                    __builder.AddComponentParameter(685, "Name", ActivityIcon(entry.ContentType));
                    __builder.AddComponentParameter(686, "Size", 12);
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(687, "\n                                ");
                    __builder.OpenElement(688, "span");
                    __builder.AddAttribute(689, "style", "font-weight:500;font-size:12.5px");
                    __builder.AddContent(690, entry.Title);
                    __builder.CloseElement();
                    if (entry.IsNewSinceSeen) {
                        __builder.AddMarkupContent(691, "<span title=\"Happened since you last acknowledged this thread\" style=\"background:var(--accent);color:#fff;border-radius:8px;padding:1px 6px;font-size:9.5px;font-weight:700;letter-spacing:.04em\">NEW</span>");
                    }
                    __builder.OpenElement(692, "span");
                    __builder.AddAttribute(693, "class", "mono");
                    __builder.AddAttribute(694, "style", "font-size:10.5px;color:var(--text-3)");
                    __builder.AddContent(695, AbsTime(entry.CreatedAt));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    if (!string.IsNullOrEmpty(entry.Summary)) {
                        __builder.OpenElement(696, "div");
                        __builder.AddAttribute(697, "style", "font-size:12px;color:var(--text-2);margin-top:3px;white-space:pre-wrap");
                        __builder.AddContent(698, entry.Summary);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                else {
                    __builder.OpenComponent<PresentedTimelineEntry>(699);
                    __builder.AddComponentParameter(700, "Item", entry);
                    __builder.AddComponentParameter(701, "When", AbsTime(entry.CreatedAt));
                    __builder.CloseComponent();
                }
            }
        }
        else if (_detailTab == "audit") {
            __builder.AddMarkupContent(702, "<div class=\"uppercase-label mb-10\">Audit</div>\n                ");
            __builder.OpenElement(703, "div");
            __builder.AddAttribute(704, "class", "card");
            __builder.OpenElement(705, "div");
            __builder.AddAttribute(706, "style", "padding:8px 14px;border-bottom:1px solid var(--divider);font-size:12px");
            __builder.AddMarkupContent(707, "<strong>Created</strong>\n                        ");
            __builder.OpenElement(708, "span");
            __builder.AddAttribute(709, "class", "mono dim");
            __builder.AddAttribute(710, "style", "font-size:11px;margin-left:6px");
            __builder.AddContent(711, AbsTime(_selected.CreatedAt));
            __builder.CloseElement();
            __builder.CloseElement();
            if (_selected.EscalationLevel > 0) {
                __builder.OpenElement(712, "div");
                __builder.AddAttribute(713, "style", "padding:8px 14px;border-bottom:1px solid var(--divider);font-size:12px");
                __builder.AddMarkupContent(714, "<strong>Escalation level</strong>\n                            ");
                __builder.OpenElement(715, "span");
                __builder.AddAttribute(716, "class", "mono dim");
                __builder.AddAttribute(717, "style", "font-size:11px;margin-left:6px");
                __builder.AddContent(718, _selected.EscalationLevel);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (_selected.OccurrenceCount > 1) {
                __builder.OpenElement(719, "div");
                __builder.AddAttribute(720, "style", "padding:8px 14px;border-bottom:1px solid var(--divider);font-size:12px");
                __builder.AddMarkupContent(721, "<strong>Occurrences</strong>\n                            ");
                __builder.OpenElement(722, "span");
                __builder.AddAttribute(723, "class", "mono dim");
                __builder.AddAttribute(724, "style", "font-size:11px;margin-left:6px");
                __builder.AddContent(725, _selected.OccurrenceCount);
                __builder.AddContent(726, " times");
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (_selected.ResolvedAt.HasValue) {
                __builder.OpenElement(727, "div");
                __builder.AddAttribute(728, "style", "padding:8px 14px;font-size:12px");
                __builder.AddMarkupContent(729, "<strong>Resolved</strong>\n                            ");
                __builder.OpenElement(730, "span");
                __builder.AddAttribute(731, "class", "mono dim");
                __builder.AddAttribute(732, "style", "font-size:11px;margin-left:6px");
                __builder.AddContent(733, AbsTime(_selected.ResolvedAt.Value));
                __builder.AddContent(734, " by ");
                __builder.AddContent(735, Who(_selected.ResolvedBy));
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(736, "<div class=\"uppercase-label\" style=\"margin:14px 0 8px\">Action log</div>");
            if (_auditEvents.Count > 0) {
                __builder.OpenElement(737, "div");
                __builder.AddAttribute(738, "class", "card");
                foreach (var ev in _auditEvents) {
                    __builder.OpenElement(739, "div");
                    __builder.AddAttribute(740, "style", "padding:8px 14px;border-bottom:1px solid var(--divider);font-size:12px");
                    __builder.OpenElement(741, "div");
                    __builder.AddAttribute(742, "class", "row");
                    __builder.AddAttribute(743, "style", "gap:8px;align-items:center");
                    __builder.OpenElement(744, "span");
                    __builder.AddAttribute(745, "style", "font-weight:500");
                    // The operation name is preferred, and the action is shown when the operation
                    // is empty.
                    __builder.AddContent(746, string.IsNullOrEmpty(ev.Operation) ? ev.Action : ev.Operation);
                    __builder.CloseElement();
                    // A non-success outcome gets a chip: "Denied" is red, and any other outcome is
                    // amber.
                    if (ev.Outcome != "Success") {
                        __builder.OpenElement(747, "span");
                        __builder.AddAttribute(748, "class", "chip " + (ev.Outcome == "Denied" ? "danger" : "warn"));
                        __builder.AddAttribute(749, "style", "font-size:9.5px");
                        __builder.AddContent(750, ev.Outcome);
                        __builder.CloseElement();
                    }
                    __builder.AddMarkupContent(751, "<div class=\"spacer\"></div>\n                                    ");
                    __builder.OpenElement(752, "span");
                    __builder.AddAttribute(753, "class", "mono dim");
                    __builder.AddAttribute(754, "style", "font-size:10.5px");
                    __builder.AddContent(755, AbsTime(ev.Timestamp));
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(756, "\n                                ");
                    __builder.OpenElement(757, "div");
                    __builder.AddAttribute(758, "class", "mono dim");
                    __builder.AddAttribute(759, "style", "font-size:10.5px;margin-top:2px");
                    __builder.AddContent(760, "by ");
                    __builder.AddContent(761, Who(ev.ActorId));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else {
                __builder.AddMarkupContent(762, "<div class=\"muted fs-11\">No recorded actions yet — local actions (ack, escalate, resolve, …) appear here as they happen.</div>");
            }
        }
        // Rendered on every tab with Active set only for the knowledge tab, so it can report its
        // count through OnLoaded before the Knowledge tab exists; the count is stored in
        // _knowledgeCount.
        __builder.OpenComponent<RelatedExperiencesPanel>(763);
        __builder.AddComponentParameter(764, "AggregateKey", _selected.AggregateKey);
        __builder.AddComponentParameter(765, "Title", _selected.Title);
        __builder.AddComponentParameter(766, "Summary", _selected.Summary);
        __builder.AddComponentParameter(767, "Active", _detailTab == "knowledge");
        __builder.AddComponentParameter(768, "OnLoaded", EventCallback.Factory.Create<int>(this, (int n) => _knowledgeCount = n));
        __builder.CloseComponent();
        __builder.CloseElement();
    };

    /// <summary>Content-type specific detail for the selected item.</summary>
    private RenderFragment RenderContent() => __builder =>
    {
        // Chooses the detail component by exact content type; approval and alert items are drawn
        // inline, and every other type falls back to PresentedViewDetail.
        switch (_selected?.ContentType)
        {
            case "federation.contract_proposal":
                __builder.OpenComponent<FederationContractProposalDetail>(769);
                __builder.AddComponentParameter(770, "Item", _selected);
                __builder.CloseComponent();
                break;
            case "focus.promotion_suggestion":
                __builder.OpenComponent<FocusPromotionSuggestionDetail>(771);
                __builder.AddComponentParameter(772, "Item", _selected);
                __builder.AddComponentParameter(773, "TimelineCount", _timelineItems.Count);
                __builder.AddComponentParameter(774, "OnChanged", EventCallback.Factory.Create(this, OnLifecycleChanged));
                __builder.CloseComponent();
                break;
            case "jira.issue":
                __builder.OpenComponent<JiraIssueDetail>(775);
                __builder.AddComponentParameter(776, "Item", _selected);
                __builder.CloseComponent();
                break;
            case "jira.worklog":
                __builder.OpenComponent<JiraWorklogDetail>(777);
                __builder.AddComponentParameter(778, "Item", _selected);
                __builder.CloseComponent();
                break;
            case "approval":
                __builder.OpenElement(779, "div");
                __builder.AddAttribute(780, "class", "banner warn mb-12");
                __builder.OpenElement(781, "span");
                __builder.AddAttribute(782, "class", "icon");
                __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(783);
                __builder.AddComponentParameter(784, "Name", "shield");
                __builder.AddComponentParameter(785, "Size", 13);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.AddMarkupContent(786, "\n                    ");
                __builder.OpenElement(787, "div");
                __builder.AddContent(788, "Agent ");
                __builder.OpenElement(789, "strong");
                // Approval fields are read from the item's JSON by property name; a missing
                // property, or a missing payload, shows "-".
                __builder.AddContent(790, GetContentField("agentName"));
                __builder.CloseElement();
                __builder.AddContent(791, " requests approval for a destructive action");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(792, "\n                ");
                __builder.OpenElement(793, "div");
                __builder.AddAttribute(794, "class", "card");
                __builder.OpenElement(795, "div");
                __builder.AddAttribute(796, "class", "fld-row");
                __builder.AddMarkupContent(797, "<div class=\"muted\">Action</div>");
                __builder.OpenElement(798, "div");
                __builder.OpenElement(799, "span");
                __builder.AddAttribute(800, "class", "chip danger");
                __builder.AddContent(801, GetContentField("requestedAction"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(802, "\n                    ");
                __builder.OpenElement(803, "div");
                __builder.AddAttribute(804, "class", "fld-row");
                __builder.AddMarkupContent(805, "<div class=\"muted\">Target</div>");
                __builder.OpenElement(806, "div");
                __builder.AddContent(807, GetContentField("targetResource"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(808, "\n                    ");
                __builder.OpenElement(809, "div");
                __builder.AddAttribute(810, "class", "fld-row");
                __builder.AddMarkupContent(811, "<div class=\"muted\">Justification</div>");
                __builder.OpenElement(812, "div");
                __builder.AddContent(813, GetContentField("justification"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(814, "\n                    ");
                __builder.OpenElement(815, "div");
                __builder.AddAttribute(816, "class", "fld-row");
                __builder.AddMarkupContent(817, "<div class=\"muted\">Focus</div>");
                __builder.OpenElement(818, "div");
                __builder.AddContent(819, GetContentField("focusKey"));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
                break;
            case "alert":
                __builder.OpenElement(820, "div");
                __builder.AddAttribute(821, "class", "col");
                __builder.AddAttribute(822, "style", "gap:10px");
                __builder.OpenElement(823, "div");
                __builder.AddAttribute(824, "style", "font-size:13px;font-weight:600");
                __builder.AddContent(825, _selected.Summary);
                __builder.CloseElement();
                // Security flags are shown as danger chips below the alert summary, and only when
                // there is at least one.
                if (_selected.SecurityFlags.Count > 0) {
                    __builder.OpenElement(826, "div");
                    __builder.AddAttribute(827, "class", "row");
                    __builder.AddAttribute(828, "style", "gap:4px;flex-wrap:wrap");
                    foreach (var flag in _selected.SecurityFlags) {
                        __builder.OpenElement(829, "span");
                        __builder.AddAttribute(830, "class", "chip danger");
                        __builder.AddContent(831, flag);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                break;
            default:
                // The generic presenter gets the timeline count alongside the item.
                __builder.OpenComponent<PresentedViewDetail>(832);
                __builder.AddComponentParameter(833, "Item", _selected);
                __builder.AddComponentParameter(834, "TimelineCount", _timelineItems.Count);
                __builder.CloseComponent();
                break;
        }
    };

    /// <summary>
    /// Returns the property's JsonElement.ToString, which is the plain text for a JSON string and
    /// the raw JSON text for other kinds, such as numbers or objects.
    /// </summary>
    private string GetContentField(string field)
    {
        if (_selected?.ContentJson is null) return "-";
        var root = _selected.ContentJson.RootElement;
        return root.TryGetProperty(field, out var value) ? value.ToString() : "-";
    }

    /// <summary>
    /// A null document prints as "{}"; otherwise the root element is re-serialized with indentation
    /// for the payload block.
    /// </summary>
    private static string FormatJson(JsonDocument? doc) =>
        doc is null ? "{}" : JsonSerializer.Serialize(doc.RootElement, s_indentedJson);

    #endregion

    /// <summary>
    /// Resolves the caller's user and tenant — from the identity context, falling back to the
    /// authentication state's claims.
    /// </summary>
    private async Task ResolveScopeFields()
    {
        // The identity context wins when it is authenticated and has a tenant; its user id falls
        // back to the display name, then to "anonymous".
        if (Identity.IsAuthenticated && Identity.TenantId is not null)
        {
            _userId = Identity.UserId ?? Identity.DisplayName ?? "anonymous";
            _tenantId = Identity.TenantId;
            return;
        }
        try
        {
            var user = (await AuthStateProvider.GetAuthenticationStateAsync()).User;
            if (user?.Identity?.IsAuthenticated == true)
            {
                // In the claims fallback the user comes from "sub", then the identity name, then
                // "anonymous"; a missing "tenant_id" claim gives an empty tenant, which still
                // passes the null checks in every fetch.
                _userId = user.FindFirst("sub")?.Value ?? user.Identity?.Name ?? "anonymous";
                _tenantId = user.FindFirst("tenant_id")?.Value ?? "";
            }
        }
        catch (Exception ex)
        {
            // A failure leaves both fields null, so every later fetch returns early and the page
            // shows an empty inbox.
            Logger.LogWarning(ex, "AuthStateProvider unavailable during scope resolution; page may render unauthenticated");
        }
    }

    public ValueTask DisposeAsync()
    {
        // Disposing stops further ticks; the task returned is already complete because nothing
        // else needs asynchronous cleanup.
        _refreshTimer?.Dispose();
        return ValueTask.CompletedTask;
    }
}
