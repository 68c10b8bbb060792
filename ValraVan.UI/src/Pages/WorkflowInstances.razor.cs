/*
 * Shows a paged, filterable admin list of workflow cases. A status select and text inputs for
 * definition key and node write into fields through FilterBinder, which resets to the first page
 * and reloads. Previous and Next move _offset by PageSize and reload. LoadAsync asks the workflow
 * service for one page and throws away any reply that a newer load has overtaken, using
 * _loadVersion. BuildRenderTree then shows a loading bar, an empty state whose hint depends on the
 * node filter, or a range label, a pager and one linked row per case leading to the detail page.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages;

/// <summary>Instances</summary>
/// <remarks>
/// Every case the read model has projected, with where each one is sitting — per-case runs, not an
/// aggregate — and which names are <b>waiting</b>: a case suspended at a service task waiting for a
/// decision in the Inbox is the one an operator comes here to unblock. One row per case rather than
/// one per branch, because the question is "which cases need something", not "which tokens exist".
/// </remarks>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/workflow/instances")]
public class WorkflowInstances : ComponentBase
{
    /// <summary>
    /// The container sets this before OnInitializedAsync runs; null! only silences the nullable
    /// warning.
    /// </summary>
    [Inject] private IUiWorkflowService CaseService { get; set; } = null!;

    /// <summary>
    /// Each Next or Previous moves the offset by this amount, so the second page requests offset
    /// 50.
    /// </summary>
    private const int PageSize = 50;

    /// <summary>
    /// These values go into the select options and are passed to ListAsync verbatim; the separate
    /// "All statuses" option carries the empty string.
    /// </summary>
    private static readonly string[] Statuses = ["Running", "Suspended", "Completed", "Failed"];

    /// <summary>
    /// Starts as an empty page so that _rows and the pager fields are readable before the first
    /// load completes.
    /// </summary>
    private UiWorkflowPage _page = new([], 0, 0);
    /// <summary>
    /// The filter fields start empty and are passed to ListAsync as they stand.
    /// </summary>
    private string _status = "";
    private string _definitionKey = "";
    private string _node = "";
    /// <summary>
    /// The row offset sent with the next request; only ReloadAsync, NextAsync and PreviousAsync
    /// change it.
    /// </summary>
    private int _offset;
    private bool _loading = true;
    /// <summary>
    /// Incremented by every LoadAsync call, so a reply is applied only if no other load started
    /// while it was awaited.
    /// </summary>
    private int _loadVersion;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Instances")));
        builder.CloseComponent();

        builder.OpenComponent<PageBar>(4);
        builder.AddComponentParameter(5, "Title", "Instances");
        builder.AddComponentParameter(6, "Crumb", "Workflow");
        builder.AddAttribute(7, "Meta", (RenderFragment)(meta => meta.AddMarkupContent(8,
            "<span>Running instances of your process definitions — where each one's tokens are sitting, and which are waiting on a decision.</span>")));
        builder.CloseComponent();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "page-body");

        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "row");
        builder.AddAttribute(14, "style", "gap:8px;margin-bottom:12px;flex-wrap:wrap");

        builder.OpenElement(15, "select");
        builder.AddAttribute(16, "class", "input");
        builder.AddAttribute(17, "style", "max-width:200px");
        builder.AddAttribute(18, "value", _status);
        // The binder writes the chosen option into _status and reloads. SetUpdatesAttributeName
        // tells the renderer that the browser changes "value" itself, so the diff keeps the
        // element and the field in step.
        builder.AddAttribute(19, "onchange", FilterBinder(_status, value => _status = value));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(20, "option");
        // A valueless attribute here yields an empty-string value when selected, which clears the
        // status filter.
        builder.AddAttribute(21, "value");
        builder.AddContent(22, "All statuses");
        builder.CloseElement();
        foreach (var status in Statuses)
        {
            builder.OpenElement(24, "option");
            builder.AddAttribute(25, "value", status);
            builder.AddContent(26, status);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "class", "input");
        builder.AddAttribute(42, "style", "max-width:280px");
        builder.AddAttribute(43, "placeholder", "Definition key, e.g. inbox.lifecycle");
        builder.AddAttribute(44, "value", _definitionKey);
        // The text inputs bind on change rather than input, so a reload happens when the edit is
        // committed, not on each keystroke.
        builder.AddAttribute(45, "onchange", FilterBinder(_definitionKey, value => _definitionKey = value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.OpenElement(47, "input");
        builder.AddAttribute(48, "class", "input");
        builder.AddAttribute(49, "style", "max-width:240px");
        builder.AddAttribute(50, "placeholder", "Node, e.g. awaiting_approval");
        builder.AddAttribute(51, "value", _node);
        builder.AddAttribute(52, "onchange", FilterBinder(_node, value => _node = value));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        builder.CloseElement();

        if (_loading)
        {
            builder.AddMarkupContent(53, "<div class=\"loading-skeleton\" style=\"height:2px;width:100%\"></div>");
        }
        else if (_rows.Count == 0)
        {
            builder.OpenComponent<GfEmptyState>(54);
            builder.AddComponentParameter(55, "Icon", "flow");
            builder.AddComponentParameter(56, "Message", "No instances match.");
            // With no node filter the hint explains how cases come to exist; with one, it names
            // the node that had no live token.
            builder.AddComponentParameter(57, "Hint", string.IsNullOrEmpty(_node)
                ? "A case appears when an automation rule fires, a schedule comes due, or workflow_start is called. If you expected one, check that the rule is enabled."
                : $"No case has a live token at '{_node}'. Node names come from the definition's graph — check the spelling there.");
            builder.AddComponentParameter(58, "Style", "padding:32px 16px");
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "row");
            builder.AddAttribute(61, "style", "justify-content:space-between;margin-bottom:8px;align-items:center");

            builder.OpenElement(62, "span");
            builder.AddAttribute(63, "class", "mono fs-11");
            builder.AddAttribute(64, "style", "color:var(--text-2)");
            // A range label is used when the total exceeds the rows shown; for example Offset 50,
            // 50 rows and Total 120 gives "51–100 of 120". Otherwise it shows a count, such as "1
            // case" or "7 cases".
            if (_page.Total > _rows.Count)
            {
                builder.AddContent(65, $"{_page.Offset + 1}–{_page.Offset + _rows.Count} of {_page.Total}");
            }
            else
            {
                builder.AddContent(66, $"{_page.Total} case{(_page.Total == 1 ? "" : "s")}");
            }
            builder.CloseElement();

            // The pager appears only when there is an earlier page or the service reports more
            // rows.
            if (_page.Offset > 0 || _page.HasMore)
            {
                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "class", "row");
                builder.AddAttribute(69, "style", "gap:6px");

                builder.OpenElement(70, "button");
                builder.AddAttribute(71, "class", "btn");
                builder.AddAttribute(72, "disabled", _page.Offset == 0 || _loading);
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PreviousAsync));
                builder.AddContent(74, "Previous");
                builder.CloseElement();

                builder.OpenElement(76, "button");
                builder.AddAttribute(77, "class", "btn");
                builder.AddAttribute(78, "disabled", !_page.HasMore || _loading);
                builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextAsync));
                builder.AddContent(80, "Next");
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "card p-0");
            // Each case is one anchor row linking to the detail page with the id escaped; that
            // page unescapes it before looking it up.
            foreach (var row in _rows)
            {
                builder.OpenElement(83, "a");
                builder.AddAttribute(84, "class", "row");
                builder.AddAttribute(85, "href", "/admin/workflow/instances/" + Uri.EscapeDataString(row.WorkflowId));
                builder.AddAttribute(86, "style", "padding:10px 14px;border-bottom:1px solid var(--divider);text-decoration:none;justify-content:space-between;gap:12px");

                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "style", "min-width:0");
                builder.OpenElement(89, "span");
                builder.AddAttribute(90, "class", "chip " + StatusChip(row.Status));
                builder.AddContent(91, row.Status);
                builder.CloseElement();
                builder.OpenElement(93, "span");
                builder.AddAttribute(94, "class", "mono");
                builder.AddAttribute(95, "style", "margin-left:8px");
                builder.AddContent(96, row.DefinitionKey);
                builder.CloseElement();
                builder.OpenElement(98, "span");
                builder.AddAttribute(99, "class", "mono");
                builder.AddAttribute(100, "style", "margin-left:8px;color:var(--text-2);font-size:11px");
                builder.AddContent(101, row.WorkflowId);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(103, "span");
                builder.AddAttribute(104, "class", "mono");
                builder.AddAttribute(105, "style", "color:var(--text-2);white-space:nowrap");
                // TokenSummary favours the waiting count, since waiting cases are the ones needing
                // action.
                builder.AddContent(106, TokenSummary(row));
                builder.AddMarkupContent(107, " · ");
                builder.AddContent(108, row.LastEventAt.ToString("yyyy-MM-dd HH:mm"));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// CreateBinder converts the change payload to a string and takes the current value as the
    /// binder requires. The handler stores the new value through assign and then reloads from the
    /// first page.
    /// </summary>
    private EventCallback<ChangeEventArgs> FilterBinder(string current, Action<string> assign) =>
        EventCallback.Factory.CreateBinder(this, (string? value) =>
        {
            // The null-forgiving operator only silences the nullable warning; the converted value
            // is passed to assign as it arrives.
            assign(value!);
            return ReloadAsync();
        }, current);

    /// <summary>
    /// The first load uses empty filters and offset 0.
    /// </summary>
    protected override Task OnInitializedAsync() => ReloadAsync();

    /// <summary>
    /// A filter change restarts paging; for example, from offset 100 a new status reloads at offset
    /// 0.
    /// </summary>
    private Task ReloadAsync()
    {
        _offset = 0;
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // For example, load A takes version 5, then a filter change starts load B with version 6.
        // If A returns later, 5 does not equal 6, so A is dropped and _loading stays true until B
        // applies its page.
        var version = ++_loadVersion;
        _loading = true;
        var page = await CaseService.ListAsync(_definitionKey, _status, _node, PageSize, _offset);
        if (version != _loadVersion) return;
        _page = page;
        _loading = false;
    }

    /// <summary>
    /// There is no upper bound here; moving forward relies on the Next button being disabled when
    /// HasMore is false.
    /// </summary>
    private Task NextAsync()
    {
        _offset += PageSize;
        return LoadAsync();
    }

    private Task PreviousAsync()
    {
        // Math.Max keeps the offset from going negative; for example, offset 50 goes to 0 and
        // offset 0 stays 0.
        _offset = Math.Max(0, _offset - PageSize);
        return LoadAsync();
    }

    /// <summary>
    /// A shorthand for the current page's rows, which are replaced wholesale on each applied load.
    /// </summary>
    private IReadOnlyList<UiWorkflowRow> _rows => _page.Rows;

    private static string StatusChip(string status) => status switch
    {
        "Failed" => "danger",
        "Completed" => "success",
        "Suspended" => "warn",
        _ => "info",
    };

    /// <summary>
    /// For example, SuspendedCount 2 and TokenCount 3 give "2 waiting of 3"; with none waiting and
    /// one token it gives "1 token".
    /// </summary>
    private static string TokenSummary(UiWorkflowRow row) => row.SuspendedCount > 0
        ? $"{row.SuspendedCount} waiting of {row.TokenCount}"
        : $"{row.TokenCount} token{(row.TokenCount == 1 ? "" : "s")}";
}
