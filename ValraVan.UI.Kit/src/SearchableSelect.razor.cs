using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ValraVan.UI.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;

namespace ValraVan.UI.Kit;

/// <summary>
/// Prototype combobox, done in pure Blazor — no foreign library.
/// Closed state is a <c>fld-input</c>-framed trigger button; the panel is
/// an in-tree dropdown with a search field on top of the virtualised
/// filtered list, plus an invisible backdrop that catches click-away.
/// Filtering is instant and client-side via
/// <see cref="SearchableSelectFilter.Filter{TItem}"/>.
/// </summary>
/// <remarks>
/// <para>
/// Two modes:
/// </para>
/// <list type="bullet">
/// <item><description><b>In-memory</b> (default) — <see cref="Items"/> is
/// the full pick list; the panel filters it locally via
/// <see cref="SearchableSelectFilter.Filter{TItem}"/> and renders the
/// matches in a <c>&lt;Virtualize&gt;</c> at <c>ItemSize=28</c> /
/// <c>OverscanCount=8</c>. <c>Depth</c> adds per-row indents.
/// </description></item>
/// <item><description><b>Server-search</b> (<see cref="SearchAsync"/>
/// non-null) — <see cref="Items"/> is ignored; each query (raced on a
/// seq) resolves via the callback. <c>ValueLabel</c> covers the closed
/// trigger for a value that is outside the current result set.
/// </description></item>
/// </list>
/// </remarks>
public class SearchableSelect<TItem> : ComponentBase
{
    // --- Required parameters ---

    /// <summary>Full option set (in-memory mode; ignored in server-search mode).</summary>
    [Parameter, EditorRequired] public IReadOnlyList<TItem> Items { get; set; } = System.Array.Empty<TItem>();

    /// <summary>Projects an item to its display label (used for the closed display + filtering).</summary>
    [Parameter, EditorRequired] public Func<TItem, string> ItemLabel { get; set; } = i => i?.ToString() ?? "";

    /// <summary>Projects an item to its stable submitted value.</summary>
    [Parameter, EditorRequired] public Func<TItem, string> ItemValue { get; set; } = i => i?.ToString() ?? "";

    // --- Optional parameters ---

    /// <summary>The selected value (stable id string). <c>[Parameter]</c> + <c>EventCallback&lt;string&gt; ValueChanged</c> for @bind-Value.</summary>
    [Parameter] public string Value { get; set; } = "";

    /// <summary>Fires when the selection changes.</summary>
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    /// <summary>Shown in the closed trigger when no value is set.</summary>
    [Parameter] public string? Placeholder { get; set; }

    /// <summary>Placeholder for the in-panel search input.</summary>
    [Parameter] public string SearchPlaceholder { get; set; } = "Type to search…";

    /// <summary>Optional secondary line (e.g. a description) rendered under the label.</summary>
    [Parameter] public Func<TItem, string?>? ItemSecondary { get; set; }

    /// <summary>
    /// Optional per-row tree indent (levels — multiplied by 14 px).
    /// Null or returning 0 renders flat.
    /// </summary>
    [Parameter] public Func<TItem, int>? Depth { get; set; }

    /// <summary>Disables typing + opening.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// Whether the closed trigger shows a clear (×) action. True by default
    /// so optional selects can be cleared from the trigger; pass false for
    /// required choices where an empty value is meaningless. The clear icon
    /// also needs a non-empty Value and a non-disabled control to appear.
    /// </summary>
    [Parameter] public bool AllowClear { get; set; } = true;

    /// <summary>Optional inline style for the component root.</summary>
    [Parameter] public string? RootStyle { get; set; }

    /// <summary>
    /// Server-search mode. Each query (raced on a seq) resolves to the
    /// items shown in the panel. Null = in-memory mode (<see cref="Items"/>
    /// filtered locally).
    /// </summary>
    [Parameter] public Func<string, Task<IReadOnlyList<TItem>>>? SearchAsync { get; set; }

    /// <summary>
    /// Shown in the closed trigger for a value absent from the latest
    /// result set, when neither the matching option's label nor the last
    /// picked label is available. Null falls back to the placeholder.
    /// </summary>
    [Parameter] public string? ValueLabel { get; set; }

    // --- State ---
    private string _query = "";
    /// <summary>
    /// Holds only the latest winning server response; in-memory mode never reads it.
    /// </summary>
    private IReadOnlyList<TItem> _serverItems = System.Array.Empty<TItem>();
    private List<TItem> _filtered = new();
    /// <summary>
    /// -1 means no active row, which happens only when the filtered list is empty.
    /// </summary>
    private int _activeIndex = -1;
    private bool _open;

    /// <summary>
    /// Monotonic search sequence for server mode: bumps on every query;
    /// a search that comes back after a newer one started discards its
    /// results, and <c>_searching</c> clears only when the latest one lands.
    /// </summary>
    private int _searchSeq;

    /// <summary>
    /// _shouldFocusSearch defers focus to after render, because the search input does not exist
    /// until the open panel is drawn.
    /// </summary>
    private bool _searching, _shouldFocusSearch;

    /// <summary>
    /// Last picked label: a picked server-sourced option outlives the
    /// result set it came from (query change, reopen), so the closed
    /// trigger keeps showing its name.
    /// </summary>
    private string? _selectedLabel, _activeValue;

    /// <summary>The value that <c>_selectedLabel</c> belongs to.</summary>
    private string? _selectedValue;

    private ElementReference _searchInput;

    // --- Helpers ---
    private IReadOnlyList<TItem> EffectiveItems => SearchAsync is null ? Items : _serverItems;

    private bool HasValue => !string.IsNullOrEmpty(Value);

    private string DisplayLabel
    {
        get
        {
            if (HasValue)
            {
                // Ordinal comparison: values are ids, so "A1" and "a1" are different options.
                string? found = EffectiveItems.Where(i => string.Equals(SafeValue(i), Value, System.StringComparison.Ordinal)).Select(i => SafeLabel(i)).FirstOrDefault();
                if (!string.IsNullOrEmpty(found)) return found;
                // Server mode needs this fallback: after a new query the picked item may be
                // missing from _serverItems.
                if (!string.IsNullOrEmpty(_selectedLabel) && string.Equals(_selectedValue, Value, System.StringComparison.Ordinal)) return _selectedLabel;
                if (!string.IsNullOrEmpty(ValueLabel)) return ValueLabel;
            }
            // With no usable placeholder the trigger shows "Select…".
            return !string.IsNullOrEmpty(Placeholder) ? Placeholder! : "Select…";
        }
    }

    private string SafeLabel(TItem item) => ItemLabel?.Invoke(item) ?? "";
    private string SafeValue(TItem item) => ItemValue?.Invoke(item) ?? "";

    /// <summary>
    /// Server mode reuses the server's matches as-is; in-memory mode runs
    /// <see cref="SearchableSelectFilter.Filter{TItem}"/> over <see cref="Items"/>.
    /// Active row snaps to the current value when present, else the top match.
    /// </summary>
    private void RecomputeFilter()
    {
        // Server results get a copy, because _filtered is a List handed to Virtualize as an
        // ICollection.
        _filtered = SearchAsync is not null
            ? _serverItems.ToList()
            : SearchableSelectFilter.Filter(Items, SafeLabel, _query);
        int current = HasValue ? _filtered.FindIndex(i => string.Equals(SafeValue(i), Value, System.StringComparison.Ordinal)) : -1;
        // Opening therefore highlights the current selection when it is visible, else the first
        // row; an empty list leaves index -1.
        SetActive(current >= 0 ? current : 0);
    }

    private void SetActive(int index)
    {
        // The active value tracks the row by id as well as by index, because RenderOption compares
        // values, not positions.
        if (_filtered.Count == 0) { _activeIndex = -1; _activeValue = null; return; }
        // Clamping makes arrow keys stop at the ends instead of wrapping, e.g. ArrowUp at row 0
        // stays at 0.
        _activeIndex = System.Math.Clamp(index, 0, _filtered.Count - 1);
        _activeValue = SafeValue(_filtered[_activeIndex]);
    }

    private void SetActiveByValue(string value)
    {
        int idx = _filtered.FindIndex(i => string.Equals(SafeValue(i), value, System.StringComparison.Ordinal));
        // A hovered value not found in the list leaves the active row unchanged.
        if (idx >= 0) SetActive(idx);
    }

    private async Task Toggle()
    {
        if (Disabled) return;
        if (_open) Close(); else await OpenAsync();
    }

    private async Task OpenAsync()
    {
        // Every open starts from an empty query, so a stale filter never carries over.
        _query = "";
        _open = true;
        _shouldFocusSearch = true;
        // Server mode loads the empty-query result set on open; in-memory mode filters locally
        // right away.
        if (SearchAsync is not null) await RunSearchAsync("").ConfigureAwait(true);
        else RecomputeFilter();
    }

    private void Close() => _open = false;

    private async Task OnSearchInput(ChangeEventArgs e)
    {
        _query = e.Value?.ToString() ?? "";
        if (SearchAsync is null) { RecomputeFilter(); return; }
        await RunSearchAsync(_query).ConfigureAwait(true);
    }

    private async Task RunSearchAsync(string query)
    {
        if (SearchAsync is null) return;
        // Each call takes the next number; only the caller still holding the latest number may
        // store results or clear _searching.
        int mine = ++_searchSeq;
        _searching = true;
        try
        {
            // ConfigureAwait(true) resumes on the renderer's context, where component state may be
            // touched.
            IReadOnlyList<TItem> results = await SearchAsync(query).ConfigureAwait(true);
            // An older response arriving late is dropped, so results shown always match the latest
            // query.
            if (mine != _searchSeq) return; // a newer search superseded this one
            _serverItems = results;
            RecomputeFilter();
        }
        finally
        {
            // A superseded search leaves the spinner on, because the newer one is still pending.
            // An exception from SearchAsync still clears it here, then propagates.
            if (mine == _searchSeq) _searching = false;
        }
    }

    private async Task OnControlKeyDown(KeyboardEventArgs e)
    {
        if (Disabled) return;
        switch (e.Key)
        {
            case "ArrowDown":
                await OpenAsync().ConfigureAwait(true);
                break;
            // Space and Enter also fire the button's click, which calls Toggle; that click does the
            // opening.
            case "Enter":
            case " ":
                break;
        }
    }

    private async Task OnSearchKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "ArrowDown":
                SetActive(_activeIndex + 1);
                break;
            case "ArrowUp":
                SetActive(_activeIndex - 1);
                break;
            case "Enter":
                // Bounds check covers both the empty list (-1) and a list that shrank since the
                // index was set.
                if (_activeIndex >= 0 && _activeIndex < _filtered.Count)
                    await SelectAsync(_filtered[_activeIndex]);
                break;
            case "Escape":
                Close();
                break;
        }
    }

    private async Task SelectAsync(TItem item)
    {
        string v = SafeValue(item);
        // Picking the already selected value only closes the panel and raises no change event.
        if (!string.Equals(v, Value, System.StringComparison.Ordinal))
        {
            Value = v;
            // Stored before the callback, so the trigger shows the label even if the parent
            // re-renders with a new result set.
            _selectedLabel = SafeLabel(item); // outlives the result set the pick came from
            _selectedValue = v;
            await ValueChanged.InvokeAsync(v);
        }
        Close();
    }

    private async Task ClearAsync()
    {
        if (!HasValue) return;
        // Sets Value locally before notifying, so the trigger updates without waiting for the
        // parent to pass it back.
        Value = "";
        _selectedLabel = null;
        await ValueChanged.InvokeAsync("");
    }

    /// <summary>
    /// Keeps an open panel in step with freshly assigned Items/Value.
    /// </summary>
    protected override void OnParametersSet()
    {
        // A closed panel skips recomputing; OpenAsync does it on demand.
        if (_open) RecomputeFilter();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "ss-root");
        builder.AddAttribute(2, "style", RootStyle);

        if (_open)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "ss-backdrop");
            // A full-surface backdrop catches outside clicks, so closing needs no document-level
            // listener.
            builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.CloseElement();
        }

        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "class", "ss-control fld-input " + (_open ? "ss-control-open" : ""));
        builder.AddAttribute(9, "disabled", Disabled);
        builder.AddAttribute(10, "aria-haspopup", "listbox");
        builder.AddAttribute(11, "aria-expanded", _open);
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddAttribute(13, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnControlKeyDown));

        builder.OpenElement(14, "span");
        builder.AddAttribute(15, "class", "ss-value " + (HasValue ? "" : "ss-placeholder"));
        builder.AddContent(16, DisplayLabel);
        builder.CloseElement();

        if (HasValue && AllowClear && !Disabled)
        {
            builder.OpenElement(17, "span");
            builder.AddAttribute(18, "class", "ss-clear");
            builder.AddAttribute(19, "role", "button");
            builder.AddAttribute(20, "title", "Clear selection");
            builder.AddAttribute(21, "aria-label", "Clear selection");
            builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearAsync));
            // Stops the click reaching the trigger button, so clearing does not also open the
            // panel.
            builder.AddEventStopPropagationAttribute(23, "onclick", true);
            builder.OpenComponent<GfIcon>(24);
            builder.AddComponentParameter(25, "Name", "x");
            builder.AddComponentParameter(26, "Size", 11);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(27, "span");
        builder.AddAttribute(28, "class", "ss-caret");
        builder.OpenComponent<GfIcon>(29);
        builder.AddComponentParameter(30, "Name", "chevD");
        builder.AddComponentParameter(31, "Size", 11);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "ss-panel");
            builder.AddAttribute(34, "role", "listbox");

            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "ss-search");
            builder.OpenElement(37, "input");
            builder.AddAttribute(38, "class", "ss-search-input");
            builder.AddAttribute(39, "type", "text");
            builder.AddAttribute(40, "autocomplete", "off");
            builder.AddAttribute(41, "spellcheck", "false");
            builder.AddAttribute(42, "placeholder", SearchPlaceholder);
            builder.AddAttribute(43, "value", _query);
            builder.AddAttribute(44, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearchInput));
            builder.AddAttribute(45, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnSearchKeyDown));
            builder.AddElementReferenceCapture(46, element => _searchInput = element);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "ss-list");
            if (_searching)
            {
                // The searching notice wins over results, so stale rows never show while a newer
                // query is pending.
                builder.AddMarkupContent(50, "<div class=\"ss-empty\">Searching…</div>");
            }
            else if (_filtered.Count == 0)
            {
                builder.AddMarkupContent(51, "<div class=\"ss-empty\">No matches</div>");
            }
            else
            {
                builder.OpenComponent<Virtualize<TItem>>(52);
                // Virtualize renders only visible rows plus 8 overscan each side, at a fixed 28 px
                // row height; rows of other heights make scrolling misjudge.
                builder.AddComponentParameter(53, "Items", (ICollection<TItem>)_filtered);
                builder.AddComponentParameter(54, "ItemSize", 28f);
                builder.AddComponentParameter(55, "OverscanCount", 8);
                builder.AddComponentParameter(56, "ChildContent", (RenderFragment<TItem>)RenderOption);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private RenderFragment RenderOption(TItem option) => builder =>
    {
        string optionValue = SafeValue(option);
        // Highlight is matched by value, not by index, because Virtualize supplies only the item,
        // not its position.
        bool isActive = string.Equals(optionValue, _activeValue, System.StringComparison.Ordinal);
        int depth = Depth?.Invoke(option) ?? 0;
        string? secondary = ItemSecondary?.Invoke(option);

        builder.OpenElement(57, "div");
        builder.AddAttribute(58, "class", "ss-option " + (isActive ? "ss-active" : ""));
        builder.AddAttribute(59, "role", "option");
        builder.AddAttribute(60, "aria-selected", string.Equals(optionValue, Value, System.StringComparison.Ordinal));
        // Indent is 8 px base plus 14 px per level, e.g. depth 2 gives 36px; invariant culture
        // keeps the digits CSS-valid.
        builder.AddAttribute(61, "style", "padding-left:" + (8 + depth * 14).ToString(CultureInfo.InvariantCulture) + "px");
        builder.AddAttribute(62, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetActiveByValue(optionValue)));
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectAsync(option)));
        // Keyed by value, so duplicate values among the options would clash in the diff.
        builder.SetKey(optionValue);

        builder.OpenElement(64, "span");
        builder.AddAttribute(65, "class", "ss-option-label");
        builder.AddContent(66, SafeLabel(option));
        builder.CloseElement();

        if (!string.IsNullOrEmpty(secondary))
        {
            builder.OpenElement(67, "span");
            builder.AddAttribute(68, "class", "ss-option-secondary");
            builder.AddContent(69, secondary);
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus is cleared before the await, so a later render cannot focus twice. Failure is
        // swallowed because the panel may already be gone.
        if (_shouldFocusSearch && _open)
        {
            _shouldFocusSearch = false;
            try { await _searchInput.FocusAsync(); } catch { /* best effort, focus isn't critical */ }
        }
    }
}
