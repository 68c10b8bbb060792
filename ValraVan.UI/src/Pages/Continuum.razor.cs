/*
 * Runs an authorized Blazor page that lists saved experiences, searches them and shows the details
 * of one. It builds its markup by hand in BuildRenderTree and passes the helper render methods to
 * PageBar and ListDetailLayout as fragments. On first load it asks the search service for up to 50
 * recent items (browse mode). Enter or the Search button runs a semantic search for up to 20
 * results. Choosing a result calls DrillAsync and shows DrillPopupDetail inline in the detail
 * pane. All of this shares the private fields below, and _drillVersion keeps a slow drill response
 * from replacing a newer one.
 */
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Shared;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System.Threading;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Continuum – semantic search over saved experiences.
/// List-detail shell with a search input in the list panel,
/// experience detail (links + history + graph) on drill-in.
/// </summary>
[Authorize]
[Route("/continuum")]
public class Continuum : ComponentBase
{
    /// <summary>
    /// Gives the page its three data calls: ListRecentAsync for browsing, SearchAsync for queries
    /// and DrillAsync for the detail pane.
    /// </summary>
    [Inject] private IUiSearchService SearchService { get; set; } = default!;

    /// <summary>
    /// Set on every keystroke by the oninput binder. A query that is blank or only whitespace
    /// counts as empty, which sends PerformSearch back to browsing and hides the Search and Clear
    /// buttons.
    /// </summary>
    private string _query = "";
    /// <summary>
    /// True while a browse or search request is running. It disables Reload and Search, shows the
    /// loading bar, and makes Enter and ClearAndBrowse do nothing.
    /// </summary>
    private bool _searching;
    private string? _error;
    /// <summary>
    /// Null means no list is ready: before the first load ends, and for the whole of a search. An
    /// empty list means a request ended with nothing, and only that case shows the empty-state
    /// message.
    /// </summary>
    private List<UiSearchResult>? _results;
    /// <summary>
    /// True after LoadBrowseAsync and false after PerformSearch. It picks the wording
    /// "memories"/"results" and "quality"/"score", picks the score format F2 or F3, and decides
    /// whether the timing is shown.
    /// </summary>
    private bool _browseMode = true;
    private long _durationMs;

    private bool _showDrillPopup;
    /// <summary>
    /// Key of the chosen result. It drives the layout's HasSelection and the "selected" class on
    /// the matching row.
    /// </summary>
    private string? _selectedKey;
    private bool _loadingDetails;
    private string? _detailsError;
    private UiDrillResponse? _drillResponse;
    /// <summary>
    /// Raised by each OpenDrill call. A call applies its result only if the number it took at the
    /// start still matches, so only the newest call's result is shown.
    /// </summary>
    private int _drillVersion;

    /// <summary>
    /// Each helper fragment is rendered in its own builder scope, so its sequence numbers start
    /// again at 0 without clashing with the ones here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(0, "Continuum")));
        builder.CloseComponent();

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-full");

        builder.OpenComponent<PageBar>(4);
        builder.AddComponentParameter(5, "Title", "Continuum");
        builder.AddComponentParameter(6, "Crumb", "Semantic search");
        builder.AddAttribute(7, "Meta", (RenderFragment)RenderMeta);
        builder.AddAttribute(8, "Actions", (RenderFragment)RenderActions);
        builder.CloseComponent();

        builder.OpenComponent<ListDetailLayout>(9);
        builder.AddComponentParameter(10, "ListWidth", "400px");
        builder.AddComponentParameter(11, "HasSelection", (bool?)(_selectedKey != null));
        // Back clears only the selection, so the layout returns to the list while the drill fields
        // keep their values.
        builder.AddComponentParameter(12, "OnBack", EventCallback.Factory.Create(this, () => { _selectedKey = null; }));
        builder.AddComponentParameter(13, "BackLabel", "Results");
        builder.AddAttribute(14, "ListHeader", (RenderFragment)RenderListHeader);
        builder.AddAttribute(15, "ListBody", (RenderFragment)RenderListBody);
        builder.AddAttribute(16, "Detail", (RenderFragment)RenderDetail);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void RenderMeta(RenderTreeBuilder builder)
    {
        // Shows nothing in the page bar while results are null or empty.
        if (_results is not { Count: > 0 })
        {
            return;
        }

        builder.OpenElement(0, "span");
        builder.AddContent(1, _results.Count);
        builder.AddContent(2, " ");
        // Example: a search returning 7 items in 123 ms reads "7 results · 123 ms", while a browse
        // of 50 items reads "50 memories" with no timing.
        builder.AddContent(3, _browseMode ? "memories" : "results");
        builder.CloseElement();

        if (!_browseMode)
        {
            builder.AddMarkupContent(4, "<span class=\"muted\">·</span>");
            builder.OpenElement(5, "span");
            builder.AddContent(6, _durationMs);
            builder.AddContent(7, " ms");
            builder.CloseElement();
        }
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn");
        // Reload always switches to browse mode but leaves _query as it is, so a typed query can
        // still appear in the header above browse results.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadBrowseAsync));
        builder.AddAttribute(3, "disabled", _searching);
        builder.OpenComponent<GfIcon>(4);
        builder.AddComponentParameter(5, "Name", "refresh");
        builder.AddComponentParameter(6, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(7, " Reload");
        builder.CloseElement();
    }

    private void RenderListHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "input-icon");
        builder.OpenComponent<GfIcon>(2);
        builder.AddComponentParameter(3, "Name", "search");
        builder.AddComponentParameter(4, "Size", 13);
        builder.CloseComponent();
        builder.OpenElement(5, "input");
        builder.AddAttribute(6, "class", "input");
        builder.AddAttribute(7, "placeholder", "Semantic query… (Enter to search)");
        // Enter is caught on keyup. Because oninput has already written each keystroke into
        // _query, the search uses the text as typed.
        builder.AddAttribute(8, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyPress));
        builder.AddAttribute(9, "value", BindConverter.FormatValue(_query));
        // The binder and SetUpdatesAttributeName together work like @bind with the oninput event,
        // updating _query on each keystroke instead of on change.
        builder.AddAttribute(10, "oninput", EventCallback.Factory.CreateBinder(this, value => _query = value, _query));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(_query))
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "row mt-8");

            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "class", "btn btn-sm");
            builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PerformSearch));
            builder.AddAttribute(16, "disabled", _searching);
            builder.OpenComponent<GfIcon>(17);
            builder.AddComponentParameter(18, "Name", "search");
            builder.AddComponentParameter(19, "Size", 11);
            builder.CloseComponent();
            builder.AddContent(20, " Search");
            builder.CloseElement();

            builder.OpenElement(21, "button");
            builder.AddAttribute(22, "class", "btn btn-sm ghost");
            builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAndBrowse));
            builder.OpenComponent<GfIcon>(24);
            builder.AddComponentParameter(25, "Name", "x");
            builder.AddComponentParameter(26, "Size", 11);
            builder.CloseComponent();
            builder.AddContent(27, " Clear");
            builder.CloseElement();

            builder.CloseElement();
        }

        if (_searching)
        {
            builder.AddMarkupContent(28, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
        }

        if (_error != null)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "style", "padding:4px 0;color:var(--danger-text);font-size:12px");
            builder.AddContent(31, _error);
            builder.CloseElement();
        }

        if (_results is { Count: > 0 })
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "row");
            builder.AddAttribute(34, "style", "padding-top:8px;border-top:1px solid var(--divider);margin-top:8px");

            builder.OpenElement(35, "span");
            builder.AddAttribute(36, "class", "uppercase-label flex-1");
            // Example: a browse of 50 reads "Top 50 · sorted by relevance". A search shows "1
            // result" for one hit and "3 results" for three.
            builder.AddContent(37, _browseMode
                ? $"Top {_results.Count} · sorted by relevance"
                : $"{_results.Count} result{(_results.Count != 1 ? "s" : "")}");
            builder.CloseElement();

            if (!string.IsNullOrWhiteSpace(_query))
            {
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "mono");
                builder.AddAttribute(40, "style", "font-size:10.5px;color:var(--text-3)");
                builder.AddContent(41, "q: ");
                builder.AddContent(42, _query);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    private void RenderListBody(RenderTreeBuilder builder)
    {
        if (_results is { Count: > 0 })
        {
            foreach (var result in _results)
            {
                builder.OpenElement(0, "div");
                // The row is highlighted when its key equals _selectedKey, so every row sharing
                // that key is highlighted.
                builder.AddAttribute(1, "class", "cont-result " + (result.Key == _selectedKey ? "selected" : ""));
                builder.AddAttribute(2, "role", "button");
                builder.AddAttribute(3, "tabindex", "0");
                builder.AddAttribute(4, "aria-label", result.Title);
                // The foreach variable is new on each pass, so each row's click and key handlers
                // capture their own result.
                builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectItem(result)));
                builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs e) =>
                {
                    if (e.Key is "Enter" or " ")
                    {
                        // The task is discarded rather than awaited. Screen updates come from the
                        // StateHasChanged calls inside OpenDrill.
                        _ = SelectItem(result);
                    }
                }));

                builder.OpenElement(7, "div");
                builder.AddAttribute(8, "class", "row");
                builder.AddAttribute(9, "style", "margin-bottom:2px");
                builder.OpenElement(10, "span");
                builder.AddAttribute(11, "class", "cont-result-key");
                builder.AddContent(12, result.Key);
                builder.CloseElement();
                builder.AddMarkupContent(13, "<div class=\"spacer\"></div>");
                builder.OpenElement(14, "span");
                builder.AddAttribute(15, "class", "mono");
                builder.AddAttribute(16, "style", "font-size:10.5px;color:var(--text-3)");
                builder.AddContent(17, _browseMode ? "quality " : "score ");
                // Example: a score of 0.8567 shows as "quality 0.86" in browse mode and as "score
                // 0.857" for a search.
                builder.AddContent(18, result.Score.ToString(_browseMode ? "F2" : "F3"));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "class", "cont-result-title truncate");
                // Falls back to the key when there is no title.
                builder.AddContent(21, result.Title ?? result.Key);
                builder.CloseElement();

                if (!string.IsNullOrEmpty(result.Preview))
                {
                    builder.OpenElement(22, "div");
                    builder.AddAttribute(23, "class", "truncate");
                    builder.AddAttribute(24, "style", "font-size:11.5px;color:var(--text-3);margin-top:2px");
                    builder.AddContent(25, result.Preview);
                    builder.CloseElement();
                }

                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "cont-result-meta");
                builder.OpenElement(28, "span");
                builder.AddContent(29, result.Source);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(result.Category))
                {
                    builder.AddMarkupContent(30, "<span>·</span>");
                    builder.OpenElement(31, "span");
                    builder.AddContent(32, result.Category);
                    builder.CloseElement();
                }
                if (!string.IsNullOrEmpty(result.Tags))
                {
                    builder.AddMarkupContent(33, "<span>·</span>");
                    builder.OpenElement(34, "span");
                    builder.AddAttribute(35, "class", "truncate");
                    builder.AddContent(36, result.Tags);
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        else if (!_searching && _results is { Count: 0 })
        {
            var browsing = string.IsNullOrWhiteSpace(_query);
            builder.OpenComponent<GfEmptyState>(37);
            builder.AddComponentParameter(38, "Icon", "graph");
            builder.AddComponentParameter(39, "Message", browsing ? "No experiences recorded yet." : "No results found for \"" + _query + "\"");
            builder.AddComponentParameter(40, "Hint", browsing ? "Save one from a session to start browsing." : null);
            builder.CloseComponent();
        }
    }

    private void RenderDetail(RenderTreeBuilder builder)
    {
        // Once a drill is open, the popup takes the whole detail pane and the early return skips
        // the placeholder.
        if (_showDrillPopup)
        {
            builder.OpenComponent<DrillPopupDetail>(0);
            builder.AddComponentParameter(1, "Inline", true);
            builder.AddComponentParameter(2, "Visible", true);
            builder.AddComponentParameter(3, "Response", _drillResponse);
            builder.AddComponentParameter(4, "Loading", _loadingDetails);
            builder.AddComponentParameter(5, "Error", _detailsError);
            builder.AddComponentParameter(6, "OnClose", EventCallback.Factory.Create(this, CloseDrillPopup));
            // Links inside the popup call DrillIntoLink, which opens another experience without
            // changing _selectedKey.
            builder.AddComponentParameter(7, "OnDrillLink", EventCallback.Factory.Create<string>(this, DrillIntoLink));
            builder.AddComponentParameter(8, "GraphContainerId", "drill-graph-container");
            builder.AddComponentParameter(9, "ShowLinksComputedAt", true);
            builder.AddComponentParameter(10, "ShowSharedTags", true);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "ld-empty");
        builder.OpenComponent<GfIcon>(13);
        builder.AddComponentParameter(14, "Name", "graph");
        builder.AddComponentParameter(15, "Size", 28);
        builder.CloseComponent();
        builder.AddMarkupContent(16, "<div>Select an experience to inspect its links, history, and graph.</div>");
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Blazor renders the page after this load finishes, so the first list comes in without an
        // explicit StateHasChanged.
        await LoadBrowseAsync();
    }

    /// <summary>
    /// Clears the error and the drill state before fetching. The old list stays on screen under the
    /// loading bar until the new one arrives.
    /// </summary>
    private async Task LoadBrowseAsync()
    {
        _searching = true;
        _error = null;
        _showDrillPopup = false;
        _drillResponse = null;
        _browseMode = true;
        try
        {
            var recent = await SearchService.ListRecentAsync(50);
            _results = recent.ToList();
        }
        catch (Exception ex)
        {
            _error = $"Browse failed: {ex.Message}";
            // On failure the list becomes empty, so both the error text and the empty-state
            // message appear.
            _results = new List<UiSearchResult>();
        }
        finally
        {
            _searching = false;
        }
    }

    private async Task ClearAndBrowse()
    {
        // The Clear button is not disabled during a request, so this check stops a second load
        // from starting.
        if (_searching)
        {
            return;
        }
        _query = "";
        await LoadBrowseAsync();
    }

    private async Task OnSearchKeyPress(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && !_searching)
        {
            await PerformSearch();
        }
    }

    private async Task PerformSearch()
    {
        // A blank query means browsing, so it runs the recent list instead of a search.
        if (string.IsNullOrWhiteSpace(_query))
        {
            await LoadBrowseAsync();
            return;
        }

        _searching = true;
        _error = null;
        // Clearing results hides both the list and the empty state while the search runs.
        _results = null;
        _showDrillPopup = false;
        _drillResponse = null;
        _browseMode = false;

        try
        {
            var response = await SearchService.SearchAsync(_query, 20);
            if (response is not null)
            {
                // A response with null Results is treated as zero hits rather than as an error.
                _results = response.Results?.ToList() ?? new List<UiSearchResult>();
                _durationMs = response.DurationMs;
            }
            else
            {
                _error = "Search failed";
                _results = new List<UiSearchResult>();
            }
        }
        catch (Exception ex)
        {
            _error = $"Exception: {ex.Message}";
            _results = new List<UiSearchResult>();
        }
        finally
        {
            _searching = false;
        }
    }

    private async Task SelectItem(UiSearchResult result)
    {
        _selectedKey = result.Key;
        // The key is passed both as the id and as the item key. Links from inside the popup pass
        // only an id.
        await OpenDrill(result.Key, result.Key);
    }

    private async Task DrillIntoLink(string experienceId)
    {
        await OpenDrill(experienceId, null);
    }

    private async Task OpenDrill(string id, string? itemKey)
    {
        // Example: clicking A takes version 1, then clicking B takes version 2. If A's reply
        // arrives after B's click, 1 is no longer equal to 2, so it is dropped.
        var version = ++_drillVersion;
        _showDrillPopup = true;
        _loadingDetails = true;
        _detailsError = null;
        _drillResponse = null;
        // Renders right away so the popup and its loading state appear before the request
        // finishes.
        StateHasChanged();

        try
        {
            // Earlier requests are never cancelled. Their results are only ignored by the version
            // checks.
            var response = await SearchService.DrillAsync(id, itemKey, CancellationToken.None);
            if (version != _drillVersion)
            {
                // This return still runs the finally block, which leaves _loadingDetails to the
                // newer call but still re-renders.
                return;
            }
            if (response is not null)
            {
                _drillResponse = response;
            }
            else
            {
                _detailsError = "Failed to load details";
            }
        }
        catch (Exception ex)
        {
            if (version == _drillVersion)
            {
                _detailsError = $"Exception: {ex.Message}";
            }
        }
        finally
        {
            if (version == _drillVersion)
            {
                _loadingDetails = false;
            }
            // Runs on success and failure alike, so _loadingDetails never stays true once the
            // latest call has ended.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Hides the popup and clears the selection and its data. It does not change _drillVersion.
    /// </summary>
    private void CloseDrillPopup()
    {
        _showDrillPopup = false;
        _selectedKey = null;
        _drillResponse = null;
    }
}
