/*
 * Lists the workflow cases that share one aggregate key and renders them as a card. ReloadAsync
 * runs every time parameters are set. It fetches rows with ListForAggregateAsync, or uses an empty
 * list for a blank key. The render draws one link row per case, then an alert for each row that
 * carries a failure reason. StatusChip and Waiting turn each row's fields into the chip colour and
 * the right-hand summary.
 */
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValraVan.UI.Components.Shared;

/// <summary>
/// Shows an item's workflow status on its detail screen: the case(s) joined by the item's key
/// as <c>AggregateKey</c>. Renders nothing when the item has no cases. Each case links into the
/// workflow instance view; failed cases additionally list their failure reason.
/// </summary>
[Authorize]
public class WorkflowDetailPanel : ComponentBase
{
    [Parameter, EditorRequired] public string AggregateKey { get; set; } = default!;

    [Inject] private IUiWorkflowService CaseService { get; set; } = default!;

    /// <summary>
    /// The list starts empty, so renders before the first load finishes draw nothing.
    /// </summary>
    private IReadOnlyList<UiWorkflowRow> _cases = Array.Empty<UiWorkflowRow>();

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no cases, even the card header is omitted.
        if (_cases.Count == 0)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card p-0");
        builder.AddAttribute(2, "style", "margin-top:14px");
        builder.AddMarkupContent(3, "<div style=\"padding:10px 14px;border-bottom:1px solid var(--divider);font-weight:600\">\r\n            Processes on this item\r\n        </div>");

        foreach (var row in _cases)
        {
            builder.OpenElement(4, "a");
            builder.AddAttribute(5, "class", "row");
            // The WorkflowId is escaped so characters such as '/' or '?' stay inside a single path
            // segment.
            builder.AddAttribute(6, "href", "/admin/workflow/instances/" + Uri.EscapeDataString(row.WorkflowId));
            builder.AddAttribute(7, "style", "padding:10px 14px;border-bottom:1px solid var(--divider);text-decoration:none;justify-content:space-between;gap:10px");

            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "style", "min-width:0");
            builder.OpenElement(10, "span");
            // Status is matched case-sensitively. Any value other than the three listed, such as
            // "Running", gets the "info" chip.
            builder.AddAttribute(11, "class", "chip " + StatusChip(row.Status));
            builder.AddContent(12, row.Status);
            builder.CloseElement();
            builder.AddMarkupContent(13, "\r\n                    ");
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "class", "mono");
            builder.AddAttribute(16, "style", "margin-left:8px");
            builder.AddContent(17, row.DefinitionKey);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(18, "\r\n                ");

            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "mono");
            builder.AddAttribute(21, "style", "color:var(--text-2);white-space:nowrap;font-size:11px");
            builder.AddContent(22, Waiting(row));
            builder.AddMarkupContent(23, " · ");
            // Only the hour and minute are shown, with no date; for example, 14:05.
            builder.AddContent(24, row.LastEventAt.ToString("HH:mm"));
            builder.CloseElement();

            builder.CloseElement();
        }

        // This block is driven by FailureReason, not Status, so any row with a reason is listed,
        // whatever its status text.
        if (_cases.Any(c => c.FailureReason is not null))
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "style", "padding:10px 14px");
            foreach (var failed in _cases.Where(c => c.FailureReason is not null))
            {
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "alert danger");
                builder.AddAttribute(29, "style", "margin-bottom:6px");
                builder.OpenElement(30, "span");
                builder.AddAttribute(31, "class", "mono");
                builder.AddContent(32, failed.DefinitionKey);
                builder.CloseElement();
                builder.AddContent(33, ": ");
                builder.AddContent(34, failed.FailureReason);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync() => await ReloadAsync();

    /// <summary>Re-reads the item's cases. Public so a host that already knows the data changed
    /// can refresh the panel directly.</summary>
    public async Task ReloadAsync()
    {
        // A whitespace-only key counts as no key, and the service is not called.
        _cases = string.IsNullOrWhiteSpace(AggregateKey)
            ? Array.Empty<UiWorkflowRow>()
            : await CaseService.ListForAggregateAsync(AggregateKey);
        // InvokeAsync lets a host call ReloadAsync from outside the render cycle. StateHasChanged
        // makes the new rows appear even when no parameter change follows.
        await InvokeAsync(StateHasChanged);
    }

    // Status as a chip colour + a short "what's it waiting on", both from the same row.
    private static string StatusChip(string status) => status switch
    {
        "Failed"    => "danger",
        "Completed" => "success",
        "Suspended" => "warn",
        _           => "info",
    };

    /// <summary>
    /// SuspendedCount 2 gives "2 waiting". With SuspendedCount 0, TokenCount 1 gives "1 token" and
    /// TokenCount 3 gives "3 tokens".
    /// </summary>
    private static string Waiting(UiWorkflowRow c)
        => c.SuspendedCount > 0 ? $"{c.SuspendedCount} waiting" : $"{c.TokenCount} token{(c.TokenCount == 1 ? "" : "s")}";
}
