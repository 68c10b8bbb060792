/*
 * Renders catalog actions grouped by intent, passes the clicked action's id to OnPick, and can
 * list in-use invocations whose action ids the catalog lacks. The source, binding and intent
 * filters are kept in fields and sent to the catalog service by Reload, which every change to them
 * calls again. The free-text filter is applied later, in memory, by Filtered at render time over
 * the last query's results. Reload also runs on every parameter set, so a new InUse list is
 * re-audited, and OnInitialized seeds the default binding before that first Reload.
 */
using ValraVan.Application.Abstractions.Actions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Shared.Actions;

/// <summary>
/// Action palette — a searchable, FILTERABLE browser over the collected action
/// catalog (<see cref="IUiActionCatalogService"/>). Pick an action to add as a step
/// (or as an inbox invocation target).
///
/// <para><b>Filtering</b> — combinable in one query (AND): <b>source</b> (the owning
/// plugin's Source code, e.g. "jira"), <b>Binding</b>, <b>Intent</b>, plus a
/// free-text filter over action id/title.</para>
///
/// <para><b>Orphan audit</b> — when a caller supplies <see cref="InUse"/> (the
/// automation steps/inbox invocations actually referencing actions), entries whose
/// action id is NOT cataloged are listed in a red "⚠ orphaned (in use)" block via
/// the <see cref="OrphanScanner"/>.</para>
/// </summary>
[Authorize]
public class ActionPalette : ComponentBase
{
    /// <summary>
    /// Reload uses this for two queries: one with the current filters, and one with no filters for
    /// the orphan audit.
    /// </summary>
    [Inject] private IUiActionCatalogService Catalog { get; set; } = default!;

    /// <summary>Fires with the chosen action id.</summary>
    [Parameter] public EventCallback<string> OnPick { get; set; }

    /// <summary>Optional: the action invocations actually referenced by the
    /// surrounding automation (plan steps / inbox step-1) or the change under
    /// review. Used ONLY for the orphan audit — entries whose id is absent from
    /// the collected catalog surface in the ⚠ block. Null = no audit.</summary>
    [Parameter] public IReadOnlyList<ActionInvocation>? InUse { get; set; }

    /// <summary>Optional: default Binding filter applied when the palette first
    /// opens. The admin can clear/override it at any time.</summary>
    [Parameter] public string? DefaultBinding { get; set; }

    /// <summary>
    /// Raw control values, where "" means no filter; only the first three reach the catalog query,
    /// and _text is matched locally in Filtered.
    /// </summary>
    private string _source = "";
    private string _binding = "";
    private string _intent = "";
    private string _text = "";
    /// <summary>
    /// Holds the last filtered catalog query; it stays empty until the first Reload, which runs on
    /// the first parameter set.
    /// </summary>
    private IReadOnlyList<ActionDescriptor> _results = Array.Empty<ActionDescriptor>();
    private IReadOnlyList<ActionInvocation> _orphansInUse = Array.Empty<ActionInvocation>();

    protected override void OnInitialized()
    {
        // OnInitialized runs once before the first OnParametersSet, so the default shapes the
        // first query; a later change to DefaultBinding is not reapplied.
        if (!string.IsNullOrWhiteSpace(DefaultBinding)) _binding = DefaultBinding!;
    }

    protected override void OnParametersSet()
    {
        // Every parameter update, including a plain parent re-render, re-runs both catalog queries
        // so the results and the orphan list follow the current InUse.
        Reload();
    }

    private void Reload()
    {
        // Blank or whitespace-only filter values are passed as null rather than as the raw text.
        _results = Catalog.Query(
            NullIfBlank(_binding),
            NullIfBlank(_intent),
            NullIfBlank(_source));
        // Null or empty InUse clears any earlier orphan list, so a removed audit stops showing
        // stale entries.
        if (InUse is { Count: > 0 })
        {
            // The audit uses the unfiltered catalog, so narrowing the visible list never marks an
            // action as orphaned; the set compares ids ordinally, so they are case-sensitive.
            var catalogedIds = new HashSet<string>(
                Catalog.Query(null, null, null).Select(d => d.Id), StringComparer.Ordinal);
            _orphansInUse = OrphanScanner.Orphans(InUse, catalogedIds);
        }
        else _orphansInUse = Array.Empty<ActionInvocation>();
    }

    /// <summary>
    /// A null event value becomes "", which NullIfBlank later turns back into "no filter".
    /// </summary>
    private static string AsStr(object? v) => v?.ToString() ?? "";
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    private IEnumerable<IGrouping<ActionIntent, ActionDescriptor>> Filtered()
    {
        var base_ = _results;
        // Trimming means whitespace-only text filters nothing, and " jira " searches for "jira".
        var t = _text.Trim();
        // Matches the id or title case-insensitively; a null title never matches, so such entries
        // survive only on their id.
        if (!string.IsNullOrEmpty(t))
            base_ = base_.Where(d => d.Id.Contains(t, StringComparison.OrdinalIgnoreCase)
                                  || (d.Title?.Contains(t, StringComparison.OrdinalIgnoreCase) ?? false))
                         .ToList();
        // Groups are ordered by the enum name's text, not its numeric value, and GroupBy keeps the
        // catalog's order inside each group.
        return base_.GroupBy(d => d.Intent).OrderBy(g => g.Key.ToString(), StringComparer.Ordinal);
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "card");
        __builder.AddAttribute(2, "style", "padding:10px 12px");

        // Filter row: source, binding, intent, free text.
        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "row");
        __builder.AddAttribute(5, "style", "gap:6px;flex-wrap:wrap;margin-bottom:8px");

        __builder.OpenElement(6, "input");
        __builder.AddAttribute(7, "class", "input mono");
        __builder.AddAttribute(8, "style", "max-width:140px");
        __builder.AddAttribute(9, "aria-label", "Filter source");
        __builder.AddAttribute(10, "placeholder", "source (e.g. jira)");
        __builder.AddAttribute(11, "value", _source);
        // onchange fires when the edit is committed, not on every keystroke, and triggers a fresh
        // catalog query.
        __builder.AddAttribute(12, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _source = AsStr(e.Value); Reload(); }));
        __builder.CloseElement();
        __builder.AddMarkupContent(13, "\r\n        ");

        __builder.OpenElement(14, "select");
        __builder.AddAttribute(15, "class", "input select");
        __builder.AddAttribute(16, "style", "max-width:130px");
        __builder.AddAttribute(17, "aria-label", "Filter binding");
        // Binding "" leaves the leading "any binding" option shown; a DefaultBinding set in
        // OnInitialized shows up here as the selected value.
        __builder.AddAttribute(18, "value", _binding);
        __builder.AddAttribute(19, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _binding = AsStr(e.Value); Reload(); }));
        __builder.OpenElement(20, "option");
        __builder.AddAttribute(21, "value");
        __builder.AddContent(22, "any binding");
        __builder.CloseElement();
        // Option values are the enum names, so the filter string sent to Query is a binding name
        // such as the one shown.
        foreach (var binding in Enum.GetNames<ActionBinding>())
        {
            __builder.OpenElement(23, "option");
            __builder.AddAttribute(24, "value", binding);
            __builder.AddContent(25, binding);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(26, "\r\n        ");

        __builder.OpenElement(27, "select");
        __builder.AddAttribute(28, "class", "input select");
        __builder.AddAttribute(29, "style", "max-width:120px");
        __builder.AddAttribute(30, "aria-label", "Filter intent");
        __builder.AddAttribute(31, "value", _intent);
        __builder.AddAttribute(32, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _intent = AsStr(e.Value); Reload(); }));
        __builder.OpenElement(33, "option");
        __builder.AddAttribute(34, "value");
        __builder.AddContent(35, "any intent");
        __builder.CloseElement();
        foreach (var intent in Enum.GetNames<ActionIntent>())
        {
            __builder.OpenElement(36, "option");
            __builder.AddAttribute(37, "value", intent);
            __builder.AddContent(38, intent);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(39, "\r\n        ");

        __builder.OpenElement(40, "input");
        __builder.AddAttribute(41, "class", "input");
        __builder.AddAttribute(42, "style", "flex:1;min-width:120px");
        __builder.AddAttribute(43, "aria-label", "Filter text");
        __builder.AddAttribute(44, "placeholder", "filter by id / title");
        __builder.AddAttribute(45, "value", _text);
        // This does not call Reload; the re-render after the event runs Filtered again, so text
        // filtering happens per keystroke without a new catalog query.
        __builder.AddAttribute(46, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => { _text = AsStr(e.Value); }));
        __builder.CloseElement();

        __builder.CloseElement();

        // Orphan audit block.
        if (_orphansInUse.Count > 0)
        {
            // The heading and its rows appear only when the last Reload found orphans.
            __builder.AddMarkupContent(47, "<div class=\"uppercase-label\" style=\"color:var(--danger-text)\">⚠ orphaned (in use)</div>");
            foreach (var orphan in _orphansInUse)
            {
                __builder.OpenElement(48, "div");
                __builder.AddAttribute(49, "class", "row");
                __builder.AddAttribute(50, "style", "padding:2px 0;gap:6px;align-items:center");
                __builder.OpenElement(51, "span");
                __builder.AddAttribute(52, "class", "mono");
                __builder.AddAttribute(53, "style", "color:var(--danger-text)");
                // Only the missing action id is shown; the rest of the invocation is not rendered.
                __builder.AddContent(54, orphan.ActionId);
                __builder.CloseElement();
                __builder.AddMarkupContent(55, "\r\n                ");
                __builder.AddMarkupContent(56, "<span class=\"dim fs-10\">not in catalog — referenced by a saved step</span>");
                __builder.CloseElement();
            }
        }

        // Catalog entries, grouped by intent.
        foreach (var group in Filtered())
        {
            __builder.OpenElement(57, "div");
            __builder.AddAttribute(58, "class", "uppercase-label mt-8");
            // The intent enum value is written as its name, the same text used to order the
            // groups.
            __builder.AddContent(59, group.Key);
            __builder.CloseElement();
            foreach (var d in group)
            {
                __builder.OpenElement(60, "button");
                __builder.AddAttribute(61, "class", "btn btn-sm");
                __builder.AddAttribute(62, "style", "display:flex;width:100%;text-align:left;gap:6px;align-items:center;margin:2px 0");
                // The foreach variable is fresh on each iteration, so each button's closure passes
                // its own descriptor's id.
                __builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnPick.InvokeAsync(d.Id)));
                __builder.OpenElement(64, "span");
                __builder.AddAttribute(65, "class", "mono");
                // Falls back to the id when there is no title, matching the text search that also
                // looks at both.
                __builder.AddContent(66, d.Title ?? d.Id);
                __builder.CloseElement();
                __builder.AddMarkupContent(67, "\r\n                ");
                __builder.OpenElement(68, "span");
                __builder.AddAttribute(69, "class", "dim fs-10");
                __builder.AddContent(70, d.Binding);
                __builder.CloseElement();
                if (d.Destructive)
                {
                    __builder.AddMarkupContent(71, "<span class=\"chip danger\" title=\"destructive\">⚠</span>");
                }
                // The bell chip shows only when something is notified, and its tooltip joins the
                // notified names with commas.
                if (d.Notifies.Count > 0)
                {
                    __builder.OpenElement(72, "span");
                    __builder.AddAttribute(73, "class", "chip");
                    __builder.AddAttribute(74, "title", string.Join(", ", d.Notifies));
                    __builder.AddMarkupContent(75, "🔔");
                    __builder.CloseElement();
                }
                __builder.OpenElement(76, "span");
                __builder.AddAttribute(77, "class", "chip");
                __builder.AddAttribute(78, "title", "cost class");
                // The cost class is always shown as a chip, whatever the other flags are.
                __builder.AddContent(79, d.CostClass);
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        // Closes the outer card opened first, after the filter row, the orphan block and all
        // intent groups.
        __builder.CloseElement();
    }
}
