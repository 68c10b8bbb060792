/*
 * A Blazor admin page, built by hand with RenderTreeBuilder, that shows one workflow definition
 * chosen by the route Key. Each time parameters are set, LoadAsync fetches the detail from the
 * definition service, and rendering then shows a loading bar, an error card or the full detail.
 * The detail view has banners, node and transition lists and the raw JSON. After a render that
 * follows a successful load, OnAfterRenderAsync hands nodes and edges built by BuildDiagram to the
 * FlowDiagram JavaScript object, which draws them into an empty container div. The _busy, _error,
 * _detail and diagram flags are the state shared between loading, rendering, retiring and
 * disposal.
 */
namespace ValraVan.UI.Components.Pages;

using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;

// Inspector for a workflow definition. Shows the statechart as a diagram plus
// the node and transition lists that drive it, so an operator can see what a process
// actually does before pointing work at it.
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/workflow/definitions/{Key}")]
public class WorkflowDefinitionView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Serves as both the element id and the class of the diagram div. The JS calls find the
    /// container by this id, and the class picks up the width and min-height rules in the inline
    /// style block, so a rename has to change both.
    /// </summary>
    private const string DiagramContainerId = "wf-def-diagram";

    /// <summary>
    /// Bound from the {Key} route segment. It is used for the service calls, the page bar title,
    /// the banners and the edit link.
    /// </summary>
    [Parameter] public string Key { get; set; } = "";

    [Inject] private IUiWorkflowDefinitionService ProcessService { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Null before the first load, when the service returns nothing, and after a load that threw.
    /// </summary>
    private UiWorkflowDefinitionDetail? _detail;
    /// <summary>
    /// Starts true so the first render shows the loading bar instead of a "not found" card before
    /// OnParametersSetAsync has finished.
    /// </summary>
    private bool _busy = true;
    private string? _error;
    /// <summary>
    /// Set by LoadAsync when a detail arrived and cleared by OnAfterRenderAsync. This makes the
    /// diagram draw once per load rather than on every render.
    /// </summary>
    private bool _diagramDirty;
    /// <summary>
    /// Becomes true after a FlowDiagram.create call succeeds, and gates the destroy call in
    /// DisposeAsync.
    /// </summary>
    private bool _diagramRendered;

    /// <summary>
    /// Sequence numbers are fixed per source position, which Blazor's diffing relies on. Rows
    /// inside the loops reuse the same numbers on every iteration, as Blazor expects for a repeated
    /// block.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<style>\r\n    .wf-def-diagram { width: 100%; min-height: 320px; background: var(--surface-2); border: 1px solid var(--divider); border-radius: 4px; }\r\n</style>\r\n\r\n");

        builder.OpenComponent<PageTitle>(1);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(title => title.AddContent(3, "Process Definition")));
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        builder.OpenComponent<PageBar>(5);
        builder.AddComponentParameter(6, "Title", Key);
        builder.AddComponentParameter(7, "Crumb", "Workflow");
        // Renders nothing until a detail is loaded; for version 3 with 5 nodes and 6 transitions
        // it shows "v3 · 5 nodes · 6 transitions".
        builder.AddComponentParameter(8, "Meta", (RenderFragment)(meta =>
        {
            if (_detail is null) return;
            meta.OpenElement(9, "span");
            meta.AddContent(10, "v");
            meta.AddContent(11, _detail.Version);
            meta.AddMarkupContent(12, " · ");
            meta.AddContent(13, _detail.Nodes.Count);
            meta.AddMarkupContent(14, " nodes · ");
            meta.AddContent(15, _detail.Transitions.Count);
            meta.AddContent(16, " transitions");
            meta.CloseElement();
            if (_detail.IsPlatform)
                meta.AddMarkupContent(17, "<span class=\"chip\" style=\"margin-left:8px\">platform</span>");
        }));
        builder.AddComponentParameter(18, "Actions", (RenderFragment)(actions =>
        {
            actions.OpenElement(19, "button");
            actions.AddAttribute(20, "class", "btn");
            // EventCallback is created with this component as receiver, so the page re-renders
            // once LoadAsync finishes. The button is disabled while _busy, which blocks
            // overlapping loads from clicks.
            actions.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            actions.AddAttribute(22, "disabled", _busy);
            actions.OpenComponent<GfIcon>(23);
            actions.AddComponentParameter(24, "Name", "refresh");
            actions.AddComponentParameter(25, "Size", 13);
            actions.CloseComponent();
            actions.AddMarkupContent(26, " Reload\r\n        ");
            actions.CloseElement();

            // The property pattern fails for a null _detail, so Edit and Retire appear only for a
            // loaded definition that is not a platform one.
            if (_detail is { IsPlatform: false })
            {
                actions.OpenElement(27, "a");
                actions.AddAttribute(28, "class", "btn");
                actions.AddAttribute(29, "href", "/admin/workflow/definitions/edit?key=" + Key);
                actions.OpenComponent<GfIcon>(30);
                actions.AddComponentParameter(31, "Name", "edit");
                actions.AddComponentParameter(32, "Size", 13);
                actions.CloseComponent();
                actions.AddMarkupContent(33, " Edit\r\n            ");
                actions.CloseElement();
                actions.AddMarkupContent(34, "\r\n            ");
                actions.OpenElement(35, "button");
                actions.AddAttribute(36, "class", "btn danger");
                actions.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetireAsync));
                actions.AddAttribute(38, "disabled", _busy);
                actions.OpenComponent<GfIcon>(39);
                actions.AddComponentParameter(40, "Name", "archive");
                actions.AddComponentParameter(41, "Size", 13);
                actions.CloseComponent();
                actions.AddMarkupContent(42, " Retire\r\n            ");
                actions.CloseElement();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(43, "\r\n\r\n");

        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "page-body");
        // There are three states. While busy, only the skeleton bar shows. When not busy with no
        // detail, the card shows the load exception message, or "Definition not found." when the
        // service returned null. Otherwise the detail renders, with any _error, such as a failed
        // retire, shown in a card above it.
        if (_busy)
        {
            builder.AddMarkupContent(46, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
        }
        else if (_detail is null)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "card");
            builder.AddAttribute(49, "style", "padding:14px;color:var(--danger-text)");
            builder.AddContent(50, _error ?? "Definition not found.");
            builder.CloseElement();
        }
        else
        {
            if (_error is not null)
            {
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "card");
                builder.AddAttribute(53, "style", "padding:10px 14px;margin-bottom:10px;color:var(--danger-text)");
                builder.AddContent(54, _error);
                builder.CloseElement();
            }

            // This is an if/else-if, so at most one banner appears, and the shadowed notice wins
            // over the platform notice when both flags are set.
            if (_detail.ShadowedByTenantVersion)
            {
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "card");
                builder.AddAttribute(57, "style", "padding:10px 14px;margin-bottom:10px;border-left:3px solid var(--warn);background:var(--warn-soft)");
                builder.OpenElement(58, "strong");
                builder.AddAttribute(59, "style", "color:var(--warn-text)");
                builder.AddContent(60, "This workspace has its own copy of ");
                builder.OpenElement(61, "span");
                builder.AddAttribute(62, "class", "mono");
                builder.AddContent(63, Key);
                builder.CloseElement();
                builder.AddContent(64, ", and the product also ships one.");
                builder.CloseElement();
                builder.AddMarkupContent(65, "\r\n                ");
                builder.AddMarkupContent(66, "<div class=\"fs-11\" style=\"color:var(--text-2);margin-top:4px\">\r\n                    You are looking at this workspace's version, which is what a workspace-scoped\r\n                    automation rule runs. A case started by a <em>platform</em> rule runs the product's\r\n                    version instead — which copy executes depends on what started the case, not on\r\n                    which is newer. If they have drifted, the difference is invisible from either\r\n                    screen alone.\r\n                </div>");
                builder.CloseElement();
            }
            else if (_detail.IsPlatform)
            {
                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "card");
                builder.AddAttribute(69, "style", "padding:10px 14px;margin-bottom:10px");
                builder.AddMarkupContent(70, "<strong>Ships with the product.</strong>\r\n                ");
                builder.OpenElement(71, "div");
                builder.AddAttribute(72, "class", "fs-11");
                builder.AddAttribute(73, "style", "color:var(--text-2);margin-top:4px");
                builder.AddMarkupContent(74, "\r\n                    Read-only here — this workspace has not published its own version of\r\n                    ");
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "mono");
                builder.AddContent(77, Key);
                builder.CloseElement();
                builder.AddMarkupContent(78, ". To run something different, publish a workspace\r\n                    version and point a workspace-scoped automation rule at it; cases started by a\r\n                    platform rule go on running this one.\r\n                ");
                builder.CloseElement();
                builder.CloseElement();
            }

            // The diagram container exists only in the detail branch. A reload switches to the
            // skeleton and back, so a fresh empty div replaces the old one, which is why the
            // diagram is drawn again after every load.
            builder.OpenElement(79, "div");
            builder.AddAttribute(80, "class", "card");
            builder.AddAttribute(81, "style", "padding:10px 14px;margin-bottom:10px");
            builder.AddMarkupContent(82, "<div class=\"uppercase-label\">Statechart</div>\r\n            ");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "id", DiagramContainerId);
            builder.AddAttribute(85, "class", DiagramContainerId);
            builder.AddAttribute(86, "style", "margin-top:8px");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(87, "\r\n        ");

            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "card");
            builder.AddAttribute(90, "style", "padding:10px 14px;margin-bottom:10px");
            builder.AddMarkupContent(91, "<div class=\"uppercase-label\">Nodes</div>");
            // Gateway and status chips appear only when those values are non-null. The terminal
            // chip appears only for terminal nodes.
            foreach (var node in _detail.Nodes)
            {
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "row");
                builder.AddAttribute(94, "style", "padding:4px 0;gap:6px;align-items:center");
                builder.OpenElement(95, "span");
                builder.AddAttribute(96, "class", "mono");
                builder.AddContent(97, node.Id);
                builder.CloseElement();
                builder.AddMarkupContent(98, "\r\n                    ");
                builder.OpenElement(99, "span");
                builder.AddAttribute(100, "class", "chip");
                builder.AddContent(101, node.Kind);
                builder.CloseElement();
                if (node.GatewayType is not null)
                {
                    builder.OpenElement(102, "span");
                    builder.AddAttribute(103, "class", "chip");
                    builder.AddContent(104, node.GatewayType);
                    builder.CloseElement();
                }
                if (node.MapsToStatus is not null)
                {
                    builder.OpenElement(105, "span");
                    builder.AddAttribute(106, "class", "mono");
                    builder.AddAttribute(107, "style", "color:var(--text-2)");
                    builder.AddMarkupContent(108, "→ ");
                    builder.AddContent(109, node.MapsToStatus);
                    builder.CloseElement();
                }
                if (node.Terminal)
                    builder.AddMarkupContent(110, "<span class=\"chip\">terminal</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(111, "\r\n        ");

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "card");
            builder.AddAttribute(114, "style", "padding:10px 14px;margin-bottom:10px");
            builder.AddMarkupContent(115, "<div class=\"uppercase-label\">Transitions</div>");
            foreach (var transition in _detail.Transitions)
            {
                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "row");
                builder.AddAttribute(118, "style", "padding:4px 0;gap:6px;align-items:center");
                builder.OpenElement(119, "span");
                builder.AddAttribute(120, "class", "mono");
                builder.AddContent(121, transition.From);
                builder.AddMarkupContent(122, " → ");
                builder.AddContent(123, transition.To);
                builder.CloseElement();
                builder.AddMarkupContent(124, "\r\n                    ");
                builder.OpenElement(125, "span");
                builder.AddAttribute(126, "style", "color:var(--text-2)");
                builder.AddContent(127, transition.Name);
                builder.CloseElement();
                if (transition.HasGuard)
                    builder.AddMarkupContent(128, "<span class=\"chip\">guard</span>");
                // Effects is shown as a count, for example "2 fx", and only when it is positive.
                if (transition.Effects > 0)
                {
                    builder.OpenElement(129, "span");
                    builder.AddAttribute(130, "class", "chip");
                    builder.AddContent(131, transition.Effects);
                    builder.AddContent(132, " fx");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(133, "\r\n        ");

            builder.OpenElement(134, "details");
            builder.AddAttribute(135, "class", "card");
            builder.AddAttribute(136, "style", "padding:10px 14px");
            builder.AddMarkupContent(137, "<summary class=\"uppercase-label\">Definition JSON</summary>\r\n            ");
            // AddContent encodes its text, so the JSON shows literally inside the pre instead of
            // being parsed as markup.
            builder.OpenElement(138, "pre");
            builder.AddAttribute(139, "class", "mono");
            builder.AddAttribute(140, "style", "white-space:pre-wrap;margin-top:8px");
            builder.AddContent(141, _detail.Json);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// This runs on the first parameter set and again whenever parameters are set, such as
    /// navigating to another Key on the same component instance. Each run reloads the detail.
    /// </summary>
    protected override async Task OnParametersSetAsync() => await LoadAsync();

    /// <summary>
    /// Clearing _error first stops a message from an earlier load or retire from lingering. A null
    /// result leaves _diagramDirty false, so no draw is tried. On an exception the detail is
    /// dropped and the message goes to the error card. The finally block always ends the busy
    /// state, whatever the outcome.
    /// </summary>
    private async Task LoadAsync()
    {
        _busy = true; _error = null;
        try
        {
            _detail = await ProcessService.GetAsync(Key);
            _diagramDirty = _detail is not null;
        }
        catch (Exception ex)
        {
            _detail = null;
            _diagramDirty = false;
            _error = ex.Message;
        }
        finally { _busy = false; }
    }

    // Redraw after every load, once a fresh _detail is available.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_diagramDirty || _detail is null) return;
        // The flag is cleared before the awaits, so a render that happens while the JS calls are
        // pending does not start a second draw.
        _diagramDirty = false;
        try
        {
            // Destroy runs before create so that any instance left on this container id is
            // released before a new one is attached.
            await JS.InvokeVoidAsync("FlowDiagram.destroy", DiagramContainerId);
            var (nodes, edges) = BuildDiagram(_detail);
            // The rankdir option of "TB" is passed through to the JS side as the layout direction,
            // top to bottom.
            await JS.InvokeVoidAsync("FlowDiagram.create", DiagramContainerId, nodes, edges,
                new { rankdir = "TB" });
            _diagramRendered = true;
        }
        catch
        {
            // Diagram rendering is best-effort; the JSON section below still works.
        }
    }

    /// <summary>
    /// The label takes the gateway type first, then the mapped status, then the bare id. For
    /// example, node "review" with GatewayType "exclusive" gets "review (exclusive)", and with only
    /// MapsToStatus "Open" it gets "review → Open". The initial node is "start" even if it is also
    /// terminal. Other terminal nodes are "end" and the rest are "step".
    /// </summary>
    private static (object[] Nodes, object[] Edges) BuildDiagram(UiWorkflowDefinitionDetail d)
    {
        var nodes = d.Nodes.Select(n => (object)new
        {
            id = n.Id,
            label = n.GatewayType is not null ? $"{n.Id} ({n.GatewayType})"
                  : n.MapsToStatus is not null ? $"{n.Id} → {n.MapsToStatus}"
                  : n.Id,
            kind = n.Id == d.InitialNodeId ? "start"
                   : n.Terminal ? "end" : "step",
        }).ToArray();

        // Guarded transitions get " [guard]" appended to their name, so "approve" becomes "approve
        // [guard]". Severity is always "normal" here. The anonymous objects are boxed into object
        // arrays for JS interop serialization.
        var edges = d.Transitions.Select(static t => (object)new
        {
            from = t.From,
            to = t.To,
            label = t.HasGuard ? $"{t.Name} [guard]" : t.Name,
            severity = "normal",
        }).ToArray();

        return (nodes, edges);
    }

    /// <summary>
    /// Destroy is called only if a diagram was ever created. Any failure from the JS call, for
    /// example when the connection to the browser is already gone, is ignored.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!_diagramRendered) return;
        try { await JS.InvokeVoidAsync("FlowDiagram.destroy", DiagramContainerId); }
        catch { }
    }

    /// <summary>
    /// On success the page navigates to the definitions list. On failure the detail stays visible
    /// and the result's error, or "Retire failed.", appears in the error card above it. The finally
    /// block clears _busy in both cases.
    /// </summary>
    private async Task RetireAsync()
    {
        _busy = true;
        try
        {
            var result = await ProcessService.RetireAsync(Key);
            if (result.Retired) Nav.NavigateTo("/admin/workflow/definitions");
            else _error = result.Error ?? "Retire failed.";
        }
        finally { _busy = false; }
    }
}
