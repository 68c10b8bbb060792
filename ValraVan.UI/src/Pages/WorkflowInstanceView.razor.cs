/*
 * Shows the admin detail page for one workflow case, building the render tree by hand.
 * OnParametersSetAsync fetches the case through the injected workflow service each time the route
 * parameter is set. It raises _loading around the await, so BuildRenderTree can show one of three
 * states: a thin loading bar, an empty state when the service returns null, or the case itself.
 * The case view has a summary card, a list of token rows and an optional participant list.
 * Suspended tokens become chips, and approval and subprocess waits link out using the escaped
 * request id.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages;

/// <summary>WorkflowInstance</summary>
/// <remarks>
/// One case: its tokens — where it is, and whether it is waiting, on what — the <see
/// cref="UiWorkflowToken"/> rows, where parallel branches are simply rows at once rather than
/// anything the engine had to be redesigned for. Hyphenated admin/ValraVan-admin.
/// </remarks>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/workflow/instances/{WorkflowId}")]
public class WorkflowInstanceView : ComponentBase
{
    /// <summary>
    /// The container sets this before any lifecycle method runs; the null! initializer only
    /// silences the nullable warning.
    /// </summary>
    [Inject] private IUiWorkflowService CaseService { get; set; } = null!;

    /// <summary>The case being shown.</summary>
    [Parameter] public string WorkflowId { get; set; } = "";

    /// <summary>
    /// After a load, null means the service found no case; BuildRenderTree can only tell that apart
    /// from "not loaded yet" through _loading.
    /// </summary>
    private UiWorkflowDetail? _detail;
    /// <summary>
    /// Starts true so that the first render, which can happen before the fetch finishes, shows the
    /// loading bar rather than the "No such case" state.
    /// </summary>
    private bool _loading = true;

    /// <summary>
    /// Each call site uses a fixed literal sequence number so Blazor's diff can match frames across
    /// renders. Inside the token and participant loops the same numbers repeat for every item,
    /// because each iteration emits the same frame shape.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        // The fragment gets its own builder, so sequence 2 here counts within the title content,
        // not the page.
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "WorkflowInstance")));
        builder.CloseComponent();

        builder.OpenComponent<PageBar>(4);
        builder.AddComponentParameter(5, "Title", "Instance");
        builder.AddComponentParameter(6, "Crumb", "Instances");
        builder.AddComponentParameter(7, "CrumbHref", "/admin/workflow/instances");
        // The Meta slot shows the raw route value in monospace, so it appears even while loading
        // or when no case is found.
        builder.AddAttribute(8, "Meta", (RenderFragment)(meta =>
        {
            meta.OpenElement(9, "span");
            meta.AddAttribute(10, "class", "mono");
            meta.AddContent(11, WorkflowId);
            meta.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "page-body");

        // Exactly one of three branches renders inside page-body: the loading bar, the not-found
        // state, or the case.
        if (_loading)
        {
            builder.AddMarkupContent(15, "<div class=\"loading-skeleton\" style=\"height:2px;width:100%\"></div>");
        }
        else if (_detail is null)
        {
            builder.OpenComponent<GfEmptyState>(16);
            builder.AddComponentParameter(17, "Icon", "flow");
            builder.AddComponentParameter(18, "Message", "No such case.");
            builder.AddComponentParameter(19, "Hint", "It may belong to another tenant, or the read model may not have seen it — case events publish at-most-once, so a broker outage can leave the projection behind. workflow_rebuild is the repair.");
            builder.AddComponentParameter(20, "Style", "padding:32px 16px");
            builder.CloseComponent();
        }
        else
        {
            var summary = _detail.Summary;

            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "card");
            builder.AddAttribute(23, "style", "padding:14px;margin-bottom:14px");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "row");
            builder.AddAttribute(26, "style", "justify-content:space-between;flex-wrap:wrap;gap:8px");

            builder.OpenElement(27, "span");
            builder.OpenElement(28, "span");
            // StatusChip turns the status into a colour class; for example "Failed" gives "chip
            // danger", while "Running" or any unlisted value falls through to "chip info".
            builder.AddAttribute(29, "class", "chip " + StatusChip(summary.Status));
            builder.AddContent(30, summary.Status);
            builder.CloseElement();
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "mono");
            builder.AddAttribute(34, "style", "margin-left:8px");
            builder.AddContent(35, summary.DefinitionKey);
            builder.CloseElement();
            builder.OpenElement(37, "span");
            builder.AddAttribute(38, "class", "mono");
            builder.AddAttribute(39, "style", "margin-left:6px;color:var(--text-2)");
            // The literal "v" and the version are separate content frames, so version 3 renders as
            // "v3".
            builder.AddContent(40, "v");
            builder.AddContent(41, summary.DefinitionVersion);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "mono");
            builder.AddAttribute(45, "style", "color:var(--text-2)");
            builder.AddContent(46, "started ");
            // Both timestamps are shown to the minute, with seconds dropped and no time zone
            // conversion applied here.
            builder.AddContent(47, summary.StartedAt.ToString("yyyy-MM-dd HH:mm"));
            builder.AddContent(48, " · last event ");
            builder.AddContent(49, summary.LastEventAt.ToString("yyyy-MM-dd HH:mm"));
            builder.CloseElement();

            builder.CloseElement();

            // The property pattern binds the reason only when it is non-null, so the danger alert
            // appears only for cases that carry one. It sits inside the summary card because the
            // card's div closes after this block.
            if (summary.FailureReason is { } failure)
            {
                builder.OpenElement(50, "div");
                builder.AddAttribute(51, "class", "alert danger");
                builder.AddAttribute(52, "style", "margin-top:12px");
                builder.AddMarkupContent(53, "<strong>Failed:</strong> ");
                builder.OpenElement(54, "span");
                builder.AddAttribute(55, "class", "mono");
                builder.AddContent(56, failure);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "card p-0");
            builder.AddAttribute(59, "style", "margin-bottom:14px");
            builder.AddMarkupContent(60, "<div style=\"padding:10px 14px;border-bottom:1px solid var(--divider);font-weight:600\">Tokens — where the case is</div>");
            // An empty token list still gets a card and an explanatory line, unlike the
            // participants section below, which is omitted entirely.
            if (_detail.Tokens.Count == 0)
            {
                builder.AddMarkupContent(61, "<div class=\"muted fs-12\" style=\"padding:12px 14px\">No live tokens — every branch was joined or cancelled.</div>");
            }
            else
            {
                // Each token gives one row: its id, its node and an optional scope on the left,
                // plus a wait chip on the right when suspended.
                foreach (var token in _detail.Tokens)
                {
                    builder.OpenElement(62, "div");
                    builder.AddAttribute(63, "class", "row");
                    builder.AddAttribute(64, "style", "padding:10px 14px;border-bottom:1px solid var(--divider);justify-content:space-between;gap:12px");

                    builder.OpenElement(65, "span");
                    builder.OpenElement(66, "span");
                    builder.AddAttribute(67, "class", "mono");
                    builder.AddContent(68, "#");
                    builder.AddContent(69, token.TokenId);
                    builder.CloseElement();
                    builder.OpenElement(71, "span");
                    builder.AddAttribute(72, "class", "mono");
                    builder.AddAttribute(73, "style", "margin-left:8px");
                    builder.AddContent(74, token.Node);
                    builder.CloseElement();
                    var scope = token.Scope;
                    // A scope that is null, empty or exactly "/" is hidden, so only tokens in a
                    // non-root scope show it.
                    if (!string.IsNullOrEmpty(scope) && scope != "/")
                    {
                        builder.OpenElement(75, "span");
                        builder.AddAttribute(76, "class", "mono");
                        builder.AddAttribute(77, "style", "margin-left:8px;color:var(--text-2);font-size:11px");
                        builder.AddContent(78, scope);
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    // Tokens that are not suspended get no right-hand element; the row holds only
                    // the identity span.
                    if (token.Suspended)
                    {
                        // An approval wait links into the inbox. The request id is escaped so that
                        // characters such as '&' or '#' cannot break the query string.
                        if (token.WaitKind == UiWorkflowWaitKind.Approval)
                        {
                            builder.OpenElement(79, "a");
                            builder.AddAttribute(80, "class", "chip warn");
                            builder.AddAttribute(81, "style", "text-decoration:none");
                            builder.AddAttribute(82, "href", "/inbox?approval=" + Uri.EscapeDataString(token.SuspendedRequestId));
                            builder.AddAttribute(83, "title", "Open the decision this token is waiting on");
                            builder.OpenComponent<GfIcon>(84);
                            builder.AddComponentParameter(85, "Name", "defer");
                            builder.AddComponentParameter(86, "Size", 10);
                            builder.CloseComponent();
                            builder.AddContent(87, " waiting on a decision");
                            builder.CloseElement();
                        }
                        else if (token.WaitKind == UiWorkflowWaitKind.Subprocess)
                        {
                            builder.OpenElement(88, "a");
                            builder.AddAttribute(89, "class", "chip warn");
                            builder.AddAttribute(90, "style", "text-decoration:none");
                            builder.AddAttribute(91, "href", "/admin/workflow/instances/" + Uri.EscapeDataString(token.SuspendedRequestId));
                            builder.AddAttribute(92, "title", "Open the child case this token is waiting on");
                            builder.OpenComponent<GfIcon>(93);
                            builder.AddComponentParameter(94, "Name", "defer");
                            builder.AddComponentParameter(95, "Size", 10);
                            builder.CloseComponent();
                            builder.AddContent(96, " waiting on a child case");
                            builder.CloseElement();
                        }
                        else
                        {
                            // Any other wait kind gets a plain chip with no link, and the request
                            // id is appended as text only when it is non-empty.
                            builder.OpenElement(97, "span");
                            builder.AddAttribute(98, "class", "chip warn");
                            builder.OpenComponent<GfIcon>(99);
                            builder.AddComponentParameter(100, "Name", "defer");
                            builder.AddComponentParameter(101, "Size", 10);
                            builder.CloseComponent();
                            builder.AddContent(102, " waiting");
                            var requestId = token.SuspendedRequestId;
                            if (!string.IsNullOrEmpty(requestId))
                            {
                                builder.OpenElement(103, "span");
                                builder.AddAttribute(104, "class", "mono");
                                builder.AddAttribute(105, "style", "margin-left:6px;font-size:11px");
                                builder.AddContent(106, requestId);
                                builder.CloseElement();
                            }
                            builder.CloseElement();
                        }
                    }

                    builder.CloseElement();
                }
            }
            builder.CloseElement();

            // The participants card is left out completely when the dictionary-like collection is
            // empty.
            if (_detail.Participants.Count > 0)
            {
                builder.OpenElement(107, "div");
                builder.AddAttribute(108, "class", "card p-0");
                builder.AddMarkupContent(109, "<div style=\"padding:10px 14px;border-bottom:1px solid var(--divider);font-weight:600\">Participants</div>");
                // Each entry is deconstructed into a role and a participant; a null participant
                // renders as an em dash.
                foreach (var (role, participant) in _detail.Participants)
                {
                    builder.OpenElement(110, "div");
                    builder.AddAttribute(111, "class", "row");
                    builder.AddAttribute(112, "style", "padding:8px 14px;border-bottom:1px solid var(--divider);justify-content:space-between");
                    builder.OpenElement(113, "span");
                    builder.AddAttribute(114, "class", "mono");
                    builder.AddContent(115, role);
                    builder.CloseElement();
                    builder.OpenElement(117, "span");
                    builder.AddAttribute(118, "class", "mono");
                    builder.AddAttribute(119, "style", "color:var(--text-2)");
                    builder.AddContent(120, participant ?? "—");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        // Closes the page-body div opened before the branch, so all three states sit within it.
        builder.CloseElement();
    }

    /// <summary>
    /// Runs on the first parameter set and again whenever WorkflowId changes, for example after
    /// following a child-case link. Setting _loading before the await lets the render that
    /// ComponentBase performs during the await show the loading bar instead of the previous case.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        _loading = true;
        // The id is unescaped before lookup, matching the Uri.EscapeDataString used when links to
        // this page are built.
        _detail = await CaseService.GetAsync(Uri.UnescapeDataString(WorkflowId));
        _loading = false;
    }

    /// <summary>
    /// Maps the known status names to chip colour classes, with "info" as the default for anything
    /// else, including unknown or new statuses.
    /// </summary>
    private static string StatusChip(string status) => status switch
    {
        "Failed" => "danger",
        "Completed" => "success",
        "Suspended" => "warn",
        _ => "info",
    };
}
