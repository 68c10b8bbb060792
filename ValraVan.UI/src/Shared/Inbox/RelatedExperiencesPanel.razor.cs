using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace ValraVan.UI.Components.Shared.Inbox;

/// <summary>
/// Inbox right-rail "Related experiences": semantic matches for the selected item —
/// an exact aggregate-keyed match lands first and auto-opens, followed by
/// semantically similar ones. Selecting a row renders the shared
/// <see cref="DrillPopupDetail"/> inline below, so the related knowledge stays
/// visible while exploring it. Re-runs the query when the item changes.
/// </summary>
[Authorize]
public class RelatedExperiencesPanel : ComponentBase
{
    [Inject] private IUiSearchService Search { get; set; } = default!;

    /// <summary>The selected item's aggregate key — the anchor for the exact match.</summary>
    [Parameter] public string? AggregateKey { get; set; }
    /// <summary>The selected item's title — the match query's subject.</summary>
    [Parameter] public string Title { get; set; } = "";
    /// <summary>The selected item's summary, appended to the title in the match
    /// query; a blank summary queries by the title alone.</summary>
    [Parameter] public string? Summary { get; set; }
    /// <summary>Inbox tab visibility — rendering and auto-open wait until the tab is
    /// actually on screen.</summary>
    [Parameter] public bool Active { get; set; }
    /// <summary>Fires once the catalog settles, with the row count — the rail
    /// header's count chip.</summary>
    [Parameter] public EventCallback<int> OnLoaded { get; set; }

    private IReadOnlyList<UiRelatedExperience> _related = Array.Empty<UiRelatedExperience>();
    private bool _loaded;
    private string? _loadedForKey;
    private bool _autoOpened;

    private string? _selectedId;
    private bool _drillVisible;
    private bool _drillLoading;
    private string? _drillError;
    private UiDrillResponse? _drill;
    private int _drillVersion;

    protected override async Task OnParametersSetAsync()
    {
        // The load is keyed on aggregate key plus title, so a change to Summary alone does not
        // re-run the query. A null key and a title of "x" give "|x", the same key as an empty key
        // with that title.
        var key = AggregateKey + "|" + Title;
        if (key != _loadedForKey)
        {
            // The key is recorded before the await, so a second parameter set that arrives with
            // the same key while the query is in flight does not start a duplicate load.
            _loadedForKey = key;
            _loaded = false;
            _autoOpened = false;
            _selectedId = null;
            _drillVisible = false;
            _drill = null;
            // A drill still in flight for the earlier item is stale from here on.
            _drillVersion++;
            // This starts empty so that a failed or skipped query still commits as zero rows and
            // fires OnLoaded with 0.
            IReadOnlyList<UiRelatedExperience> fetched = Array.Empty<UiRelatedExperience>();
            try
            {
                var text = string.IsNullOrWhiteSpace(Summary) ? Title : Title + "\n" + Summary;
                // The query is skipped only when the title and summary are blank and there is no
                // aggregate key. The search is still called with a key and blank text, and the
                // result is capped at 5 rows.
                if (!string.IsNullOrWhiteSpace(text) || !string.IsNullOrEmpty(AggregateKey))
                    fetched = await Search.FindRelatedExperiencesAsync(AggregateKey, text, 5);
            }
            catch { /* best-effort — a failure shows as no related experiences */ }
            // The item moved on while the query was in flight — a newer key's
            // OnParametersSetAsync re-runs the load; this stale result must not
            // flip the fresh item's loaded flag early.
            if (key != _loadedForKey) return;
            _related = fetched;
            _loaded = true;
            // OnLoaded fires once per key, and only for the result that matches the current key.
            await OnLoaded.InvokeAsync(_related.Count);
        }

        // Auto-open runs apart from the load, so an item that loaded while its tab was hidden
        // opens the first time Active becomes true. _autoOpened keeps that to once per key.
        if (Active && _loaded && !_autoOpened && _related.Count > 0)
        {
            _autoOpened = true;
            // The exact match is preferred wherever it sits in the list. Without one, the
            // top-ranked row opens.
            var first = _related.FirstOrDefault(r => r.IsExactMatch) ?? _related[0];
            await OpenAsync(first.Id);
        }
    }

    /// <summary>Selects a related experience: marks the row active and fetches
    /// drilldown content for the embedded detail.</summary>
    private async Task OpenAsync(string experienceId)
    {
        var version = ++_drillVersion;
        _selectedId = experienceId;
        _drillVisible = true;
        _drillLoading = true;
        _drillError = null;
        // This renders the selected row and the loading state before the drill await.
        StateHasChanged();
        try
        {
            var drill = await Search.DrillAsync(experienceId, itemKey: null);
            // A newer selection started while this one loaded; its answer is the one to show.
            if (version != _drillVersion) return;
            _drill = drill;
            // A null response is shown as an error rather than an empty detail.
            if (_drill is null) _drillError = "Could not load the experience.";
        }
        catch (Exception ex) { if (version == _drillVersion) _drillError = ex.Message; }
        finally
        {
            if (version == _drillVersion) _drillLoading = false;
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        if (Active && _loaded)
        {
            if (_related.Count == 0)
            {
                __builder.AddMarkupContent(0, "<div class=\"muted\" style=\"font-size:12px;padding:16px 0\">\r\n            No related knowledge yet — experiences land here as agents store what they learn about this item.\r\n        </div>");
            }
            else
            {
                __builder.OpenElement(1, "div");
                __builder.AddAttribute(2, "class", "card");
                __builder.AddAttribute(3, "style", "padding:6px 0;margin-bottom:12px");
                foreach (var r in _related)
                {
                    __builder.OpenElement(4, "div");
                    __builder.AddAttribute(5, "class", "rel-exp-row " + (r.Id == _selectedId ? "active" : ""));
                    __builder.AddAttribute(6, "role", "button");
                    __builder.AddAttribute(7, "tabindex", "0");
                    __builder.AddAttribute(8, "aria-label", r.Title);
                    __builder.AddAttribute(9, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OpenAsync(r.Id)));
                    // Enter and Space activate the row the way a click does, because the div only
                    // acts as a button through its role. The returned task is not awaited here.
                    __builder.AddAttribute(10, "onkeydown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, (e) => { if (e.Key == "Enter" || e.Key == " ") OpenAsync(r.Id); }));
                    __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(11);
                    __builder.AddComponentParameter(12, "Name", r.IsExactMatch ? "link" : "spark");
                    __builder.AddComponentParameter(13, "Size", 13);
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(14, "\r\n                    ");
                    __builder.OpenElement(15, "span");
                    __builder.AddAttribute(16, "class", "truncate flex-1");
                    __builder.AddContent(17, r.Title);
                    __builder.CloseElement();
                    if (r.IsExactMatch)
                    {
                        __builder.AddMarkupContent(18, "<span class=\"chip accent fs-10\"><span class=\"chip-dot\"></span>this item</span>");
                    }
                    else
                    {
                        __builder.OpenElement(19, "span");
                        __builder.AddAttribute(20, "class", "mono dim fs-10");
                        __builder.AddContent(21, r.Score.ToString("0.00"));
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.OpenElement(22, "div");
                __builder.AddAttribute(23, "class", "card");
                __builder.AddAttribute(24, "style", "padding:14px");
                __builder.OpenComponent<ValraVan.UI.Components.Shared.DrillPopupDetail>(25);
                __builder.AddComponentParameter(26, "Visible", _drillVisible);
                __builder.AddComponentParameter(27, "Inline", true);
                __builder.AddComponentParameter(28, "Response", _drill);
                __builder.AddComponentParameter(29, "Loading", _drillLoading);
                __builder.AddComponentParameter(30, "Error", _drillError);
                // Closing clears the selection, so no row stays highlighted while the detail is
                // hidden.
                __builder.AddComponentParameter(31, "OnClose", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, () => { _drillVisible = false; _selectedId = null; }));
                // Links inside the detail open through the same path, moving the selection to the
                // linked id even when it is not one of the listed rows.
                __builder.AddComponentParameter(32, "OnDrillLink", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, id => OpenAsync(id)));
                __builder.AddComponentParameter(33, "GraphContainerId", "rel-exp-drill-graph");
                __builder.CloseComponent();
                __builder.CloseElement();
            }
        }
        __builder.AddMarkupContent(34, "<style>\r\n    .rel-exp-row { display: flex; align-items: center; gap: 8px; padding: 6px 12px; cursor: pointer; font-size: 12px; }\r\n    .rel-exp-row:hover { background: var(--surface-hover); }\r\n    .rel-exp-row.active { background: var(--surface-hover); box-shadow: inset 2px 0 0 var(--accent); }\r\n</style>");
    }
}
