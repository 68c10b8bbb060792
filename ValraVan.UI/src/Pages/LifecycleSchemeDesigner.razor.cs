/*
 * Loads one lifecycle scheme through IUiLifecycleSchemeService and keeps two copies of it: the
 * JSON text in _json, and a parsed LifecycleSchemeJsonRoundTrip in _rt, from which the state and
 * transition lists are taken. The structured side edits the selected transition's effects as
 * EffectSlot rows and applies add or remove operations to _rt, then serializes back into _json.
 * The JSON view edits _json directly, and the text is reparsed when the user leaves that view or
 * makes a structural edit. FlushSelectedEffects must run before any selection change, structural
 * edit, view switch or publish, or pending effect rows are lost. PublishAsync sends _json to the
 * service, and OnAfterRenderAsync redraws the diagram through JS interop whenever _diagramDirty is
 * set.
 */
using System.Text.RegularExpressions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Shared.Actions;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ValraVan.UI.Components.Pages;

/*
 * Designer for a lifecycle scheme version: a read-only state-machine diagram plus a structured editor
 * for per-transition effects (via the shared ActionStepEditor/ActionPalette) and for adding/removing
 * states and transitions. The raw scheme JSON can also be edited directly. Publish is lint-gated
 * server-side and assigns a new immutable version.
 */
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/workflow/lifecycle-schemes/{SchemeId}")]
public class LifecycleSchemeDesigner : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used both as the element id and as the CSS class of the diagram container. It is also passed
    /// to FlowDiagram.create and FlowDiagram.destroy, so the script can find the element, and the
    /// inline style block targets the class.
    /// </summary>
    private const string DiagramContainerId = "lc-scheme-diagram";

    /// <summary>
    /// Chooses which skeleton form replaces the effect editor in the right panel. None falls
    /// through to the effect editor, or to the placeholder when nothing is selected.
    /// </summary>
    private enum SkeletonForm { None, AddState, AddTransition }

    /// <summary>
    /// Pairs the step as read from the scheme, or a fresh baseline, with the invocation the editor
    /// changes. On flush, both are handed to ActionInvocationMapper.ToEffect, and Original.Id
    /// labels the row.
    /// </summary>
    private sealed class EffectSlot
    {
        public required EffectStep Original { get; set; }
        public required ActionInvocation Invocation { get; set; }
    }

    /// <summary>
    /// Route value. Each parameter set runs LoadAsync, which resets every edit state.
    /// </summary>
    [Parameter] public string? SchemeId { get; set; }

    [Inject] private IUiLifecycleSchemeService SchemeService { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Captured when the layout renders, so it is null while loading or when no scheme loaded.
    /// SelectTransition uses it to close the layout's nav panel.
    /// </summary>
    private Kit.ListDetailLayout? _ld;
    /// <summary>
    /// Null after a load means the service returned nothing or threw. The render then shows _error,
    /// or "Scheme not found." when _error is null.
    /// </summary>
    private UiSchemeDetail? _detail;
    private bool _loading;
    private bool _publishing;
    private bool _showJson;
    /// <summary>
    /// Set by MarkDirty on every edit and cleared only by a successful LoadAsync. The dirty guard
    /// reads it.
    /// </summary>
    private bool _dirty;
    private string? _error;
    private string? _message;
    /// <summary>
    /// This is the exact text PublishAsync sends. In the JSON view the textarea owns it. In the
    /// structured view each Serialize call on _rt overwrites it.
    /// </summary>
    private string _json = "";
    /// <summary>
    /// Findings from the last rejected publish. LoadAsync and PublishAsync both clear them.
    /// </summary>
    private IReadOnlyList<string> _findings = Array.Empty<string>();

    /// <summary>
    /// Null when _json is blank or fails to parse. In that case the lists are empty, no effects
    /// load and structural edits are refused.
    /// </summary>
    private LifecycleSchemeJsonRoundTrip? _rt;
    /// <summary>
    /// Working copy of the selected transition's effects. _rt sees these only when
    /// FlushSelectedEffects writes them back.
    /// </summary>
    private List<EffectSlot> _effects = new();
    private string? _selectedTransition;
    /// <summary>
    /// Snapshots taken from _rt by RefreshViews. The list panel, the meta line and the diagram read
    /// these lists, not _rt.
    /// </summary>
    private List<SchemeStateView> _states = new();
    private List<SchemeTransitionView> _transitions = new();

    private SkeletonForm _skeletonForm;
    private string? _formError;
    /// <summary>
    /// Inputs for the add-state and add-transition forms. BeginAddState and BeginAddTransition
    /// reset them each time a form opens.
    /// </summary>
    private string _newStateId = "";
    private string _newStateName = "";
    private bool _newStateInitial;
    private bool _newStateTerminal;
    private string _newTransId = "";
    private string _newTransName = "";
    private string _newTransFrom = "";
    private string _newTransTo = "";
    private string _newTransCondition = "";

    /// <summary>
    /// _diagramDirty asks the next OnAfterRenderAsync to redraw. _diagramRendered records that a
    /// create call succeeded, so DisposeAsync knows whether to destroy.
    /// </summary>
    private bool _diagramDirty;
    private bool _diagramRendered;

    // ===== Layout ======================================================================

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literal constants that rise through the source, so Blazor's diff
        // matches each frame to the same source position on every render. The nested fragment
        // methods use the gaps left here: 11–20 for the meta line, 22–29 for the actions.
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Scheme Designer")));
        builder.CloseComponent();

        // Each remove button in the state and transition rows stays invisible until its row is
        // hovered or the button itself has keyboard focus.
        builder.AddMarkupContent(4,
            "<style>\n" +
            "    .lc-scheme-diagram { width: 100%; min-height: 300px; background: var(--surface-2); border: 1px solid var(--divider); border-radius: 4px; }\n" +
            "    .lc-row-remove { opacity: 0; transition: opacity .1s; }\n" +
            "    .lc-row:hover .lc-row-remove, .lc-row-remove:focus-visible { opacity: 1; }\n" +
            "</style>");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "page-full");

        builder.OpenComponent<PageBar>(7);
        builder.AddComponentParameter(8, "Title", SchemeId ?? "Scheme");
        builder.AddComponentParameter(9, "Crumb", "Workflow");
        builder.AddAttribute(10, "Meta", (RenderFragment)RenderMeta);
        builder.AddAttribute(21, "Actions", (RenderFragment)RenderPageActions);
        builder.CloseComponent();

        // Three outcomes: a thin loading bar while loading, an error card when no detail loaded,
        // or the list/detail layout.
        if (_loading)
        {
            builder.AddMarkupContent(30, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
        }
        else if (_detail is null)
        {
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "card");
            builder.AddAttribute(33, "style", "padding:14px;color:var(--danger-text)");
            builder.AddContent(34, _error ?? "Scheme not found.");
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<Kit.ListDetailLayout>(35);
            builder.AddComponentParameter(36, "ListWidth", "380px");
            builder.AddComponentParameter(37, "ResizeKey", "lifecycle-scheme-designer");
            builder.AddComponentParameter(38, "NavMode", true);
            builder.AddComponentParameter(39, "BackLabel", "Schemes");
            builder.AddAttribute(40, "ListHeader", (RenderFragment)RenderListHeader);
            builder.AddAttribute(49, "ListBody", (RenderFragment)RenderListBody);
            builder.AddAttribute(123, "Detail", (RenderFragment)RenderDetail);
            // Keeps a reference to the layout so that SelectTransition can call CloseNav on it.
            builder.AddComponentReferenceCapture(345, r => _ld = (Kit.ListDetailLayout)r);
            builder.CloseComponent();
        }

        builder.CloseElement();

        // The dirty guard sits outside the page div, so it is rendered in every load state. It is
        // given the current _dirty value and a fixed message.
        builder.OpenComponent<GfDirtyGuard>(347);
        builder.AddComponentParameter(348, "Dirty", _dirty);
        builder.AddComponentParameter(349, "Message", "You have unsaved changes — publish or reload before leaving.");
        builder.CloseComponent();
    }

    /// <summary>
    /// An icon takes three sequence numbers, seq to seq+2. Callers therefore skip three numbers
    /// after it; for example, Icon at 26 is followed by content at 29.
    /// </summary>
    private static void Icon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenComponent<GfIcon>(seq);
        b.AddComponentParameter(seq + 1, "Name", name);
        b.AddComponentParameter(seq + 2, "Size", size);
        b.CloseComponent();
    }

    private void RenderMeta(RenderTreeBuilder b)
    {
        // The version and adapter come from the loaded detail. The counts come from the parsed
        // lists, so they already include unsaved structural edits.
        if (_detail is null) return;
        b.OpenElement(11, "span");
        b.AddContent(12, "v");
        b.AddContent(13, _detail.Version);
        b.AddContent(14, " · ");
        b.AddContent(15, _detail.AdapterKey);
        b.AddContent(16, " · ");
        b.AddContent(17, _states.Count);
        b.AddContent(18, " states · ");
        b.AddContent(19, _transitions.Count);
        b.AddContent(20, " transitions");
        b.CloseElement();
    }

    private void RenderPageActions(RenderTreeBuilder b)
    {
        b.OpenElement(22, "button");
        b.AddAttribute(23, "class", "btn");
        // Reload calls LoadAsync directly. That drops the selection, the effect rows and the dirty
        // flag without asking. The button is disabled while a load is running.
        b.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        b.AddAttribute(25, "disabled", _loading);
        Icon(b, 26, "refresh", 13);
        b.AddContent(29, " Reload");
        b.CloseElement();
    }

    private void RenderListHeader(RenderTreeBuilder b)
    {
        b.OpenElement(41, "div");
        b.AddAttribute(42, "class", "row");
        b.AddAttribute(43, "style", "padding:8px;border-bottom:1px solid var(--divider)");
        b.OpenElement(44, "span");
        b.AddAttribute(45, "class", "uppercase-label");
        b.AddContent(46, "States & transitions (v");
        // The null-forgiving operator holds because this fragment renders only inside the layout,
        // and the layout is built only when _detail is non-null.
        b.AddContent(47, _detail!.Version);
        b.AddContent(48, ")");
        b.CloseElement();
        b.CloseElement();
    }

    private void RenderListBody(RenderTreeBuilder b)
    {
        b.OpenElement(50, "div");
        b.AddAttribute(51, "style", "padding:8px 12px");

        b.OpenElement(52, "div");
        b.AddAttribute(53, "class", "row");
        b.AddAttribute(54, "style", "align-items:center;gap:6px");
        b.AddMarkupContent(55, "<span class=\"uppercase-label\">States</span><div class=\"spacer\"></div>");
        b.OpenElement(56, "button");
        b.AddAttribute(57, "class", "btn btn-sm ghost");
        b.AddAttribute(58, "title", "Add a state");
        b.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginAddState));
        Icon(b, 60, "plus", 12);
        b.AddContent(63, " Add");
        b.CloseElement();
        b.CloseElement();

        // One row per parsed state, in the order _rt.States() returned them. The chips reflect
        // IsInitial and IsTerminal.
        foreach (var s in _states)
        {
            b.OpenElement(64, "div");
            b.AddAttribute(65, "class", "lc-row row");
            b.AddAttribute(66, "style", "padding:4px 0;gap:6px;align-items:center");
            b.OpenElement(67, "span");
            b.AddAttribute(68, "class", "mono");
            b.AddContent(69, s.Id);
            b.CloseElement();
            if (s.IsInitial) b.AddMarkupContent(70, "<span class=\"chip\">initial</span>");
            if (s.IsTerminal) b.AddMarkupContent(71, "<span class=\"chip\">terminal</span>");
            b.AddMarkupContent(72, "<div class=\"spacer\"></div>");
            b.OpenElement(73, "button");
            b.AddAttribute(74, "class", "btn btn-icon btn-sm ghost danger lc-row-remove");
            b.AddAttribute(75, "title", "Remove state");
            // A foreach variable is a fresh variable on each iteration, so each remove button
            // captures its own state id.
            b.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveStateUi(s.Id)));
            Icon(b, 77, "x", 12);
            b.CloseElement();
            b.CloseElement();
        }

        b.OpenElement(80, "div");
        b.AddAttribute(81, "class", "row mt-12");
        b.AddAttribute(82, "style", "align-items:center;gap:6px");
        b.AddMarkupContent(83, "<span class=\"uppercase-label\">Transitions</span><div class=\"spacer\"></div>");
        b.OpenElement(84, "button");
        b.AddAttribute(85, "class", "btn btn-sm ghost");
        b.AddAttribute(86, "title", "Add a transition");
        b.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginAddTransition));
        Icon(b, 88, "plus", 12);
        b.AddContent(91, " Add");
        b.CloseElement();
        b.CloseElement();

        foreach (var t in _transitions)
        {
            b.OpenElement(92, "div");
            b.AddAttribute(93, "class", "lc-row");
            b.AddAttribute(94, "style", "padding:4px 0;display:flex;gap:4px;align-items:center");

            b.OpenElement(95, "button");
            // The selected transition's button gets the primary style when its id matches
            // _selectedTransition under ordinal comparison.
            b.AddAttribute(96, "class", "btn btn-sm" + (string.Equals(_selectedTransition, t.Id, StringComparison.Ordinal) ? " primary" : ""));
            b.AddAttribute(97, "style", "display:flex;flex:1;min-width:0;text-align:left;gap:6px;align-items:center");
            b.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTransition(t.Id)));
            b.OpenElement(99, "span");
            b.AddAttribute(100, "class", "mono");
            b.AddContent(101, t.FromStateId);
            b.AddContent(102, " → ");
            b.AddContent(103, t.ToStateId);
            b.CloseElement();
            b.OpenElement(105, "span");
            b.AddAttribute(106, "class", "dim");
            b.AddAttribute(107, "style", "margin-left:6px");
            b.AddContent(108, t.Name);
            b.CloseElement();
            // The form and effect-count chips come from the transition views. The count shows the
            // last parsed or serialized state, not effect rows that have not been flushed.
            if (t.HasForm)
                b.AddMarkupContent(109, "<span class=\"chip\" style=\"margin-left:6px\">form</span>");
            if (t.EffectCount > 0)
            {
                b.OpenElement(110, "span");
                b.AddAttribute(111, "class", "chip");
                b.AddAttribute(112, "style", "margin-left:6px");
                b.AddContent(113, t.EffectCount);
                b.AddContent(114, " fx");
                b.CloseElement();
            }
            b.CloseElement();

            b.OpenElement(116, "button");
            b.AddAttribute(117, "class", "btn btn-icon btn-sm ghost danger lc-row-remove");
            b.AddAttribute(118, "title", "Remove transition");
            b.AddAttribute(119, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveTransitionUi(t.Id)));
            Icon(b, 120, "x", 12);
            b.CloseElement();

            b.CloseElement();
        }

        b.CloseElement();
    }

    private void RenderDetail(RenderTreeBuilder b)
    {
        b.OpenElement(124, "div");
        b.AddAttribute(125, "style", "padding:12px;display:flex;flex-direction:row;gap:12px;height:100%;min-height:0");

        b.OpenElement(126, "div");
        b.AddAttribute(127, "style", "flex:1;min-width:0;display:flex;flex-direction:column;min-height:0;overflow:hidden");
        b.AddMarkupContent(128, "<div class=\"uppercase-label\">State machine</div>");
        b.AddMarkupContent(129, "<p class=\"dim\" style=\"margin:4px 0 8px\">Read-only visualization — states as nodes, transitions as edges (back-transitions render as return arcs).</p>");
        // The container has no child frames, so Blazor renders it empty. OnAfterRenderAsync fills
        // it through FlowDiagram.create.
        b.OpenElement(130, "div");
        b.AddAttribute(131, "id", DiagramContainerId);
        b.AddAttribute(132, "class", DiagramContainerId);
        b.AddAttribute(133, "style", "flex:1");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(135, "div");
        b.AddAttribute(136, "style", "width:480px;flex-shrink:0;display:flex;flex-direction:column;min-height:0;overflow:auto;border-left:1px solid var(--divider);padding-left:12px");

        b.OpenElement(137, "div");
        b.AddAttribute(138, "class", "row");
        b.AddAttribute(139, "style", "gap:8px;align-items:center");
        b.AddMarkupContent(140, "<span class=\"uppercase-label\">Edit &amp; publish a new version</span><div class=\"spacer\"></div>");
        b.OpenElement(141, "button");
        // These two buttons toggle between views, and the primary style marks whichever view is
        // active. Clicking one goes through SetJsonView, so the text and the parsed model are
        // synced before the view changes.
        b.AddAttribute(142, "class", "btn btn-sm" + (_showJson ? "" : " primary"));
        b.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetJsonView(false)));
        b.AddContent(144, "Structured");
        b.CloseElement();
        b.OpenElement(146, "button");
        b.AddAttribute(147, "class", "btn btn-sm" + (_showJson ? " primary" : ""));
        b.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetJsonView(true)));
        b.AddContent(149, "JSON");
        b.CloseElement();
        b.CloseElement();

        b.AddMarkupContent(151,
            "<p class=\"dim\" style=\"margin:4px 0 8px\">" +
            "Structured editing covers a transition's <strong>effect chain</strong> (pick from the catalog, fill params, " +
            "Block/Drop on orphan). The scheme skeleton — states, transition wiring, conditions, election — stays in the " +
            "<strong>JSON</strong> view. Publish is lint-gated; a new immutable version is assigned.</p>");

        // Three stacked cards: the publish message, the form or structural-edit error, and the
        // lint findings from a rejected publish. More than one can be visible at once.
        if (_message != null)
        {
            b.OpenElement(152, "div");
            b.AddAttribute(153, "class", "card");
            b.AddAttribute(154, "style", "padding:10px;margin-bottom:8px");
            b.AddContent(155, _message);
            b.CloseElement();
        }
        if (_formError != null)
        {
            b.OpenElement(156, "div");
            b.AddAttribute(157, "class", "card");
            b.AddAttribute(158, "style", "padding:10px;margin-bottom:8px;border-left:3px solid var(--danger-text)");
            b.AddContent(159, _formError);
            b.CloseElement();
        }
        if (_findings.Count > 0)
        {
            b.OpenElement(160, "div");
            b.AddAttribute(161, "class", "card");
            b.AddAttribute(162, "style", "padding:10px;margin-bottom:8px;border-left:3px solid var(--danger-text)");
            b.AddMarkupContent(163, "<strong>Lint findings — not published:</strong>");
            b.OpenElement(164, "ul");
            b.AddAttribute(165, "style", "margin:6px 0 0 16px");
            foreach (var finding in _findings)
            {
                b.OpenElement(166, "li");
                b.AddAttribute(167, "class", "mono fs-11");
                b.AddContent(168, finding);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();
        }

        // Priority order in the right panel: the JSON textarea first, then an open skeleton form,
        // then the placeholder when no transition is selected, and otherwise the effect editor.
        if (_showJson)
        {
            b.OpenElement(169, "textarea");
            b.AddAttribute(170, "class", "mono");
            b.AddAttribute(171, "style", "flex:1;width:100%;min-height:320px;font-size:11px");
            b.AddAttribute(172, "value", BindConverter.FormatValue(_json));
            // The binder fires on change, not on each keystroke. Each change marks the page dirty,
            // but the text is not parsed until the user leaves the view or makes a structural
            // edit.
            b.AddAttribute(173, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => { _json = v; MarkDirty(); }, _json));
            // Tells the renderer that the change event updates the value attribute, matching what
            // @bind produces. Without it, the rendered value and the edited text could diverge.
            b.SetUpdatesAttributeName("value");
            b.CloseElement();
        }
        else if (_skeletonForm == SkeletonForm.AddState)
        {
            RenderAddStateForm(b);
        }
        else if (_skeletonForm == SkeletonForm.AddTransition)
        {
            RenderAddTransitionForm(b);
        }
        else if (_selectedTransition is null)
        {
            b.AddMarkupContent(299, "<div class=\"card dim\" style=\"padding:12px\">Select a transition to edit its effects, or use <strong>+ Add</strong> on the left to add a state or transition.</div>");
        }
        else
        {
            RenderEffects(b);
        }

        b.OpenElement(335, "div");
        b.AddAttribute(336, "class", "mt-8");
        b.OpenElement(337, "button");
        b.AddAttribute(338, "class", "btn primary");
        b.AddAttribute(339, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PublishAsync));
        // Disabled while a publish is in flight, so the same text cannot be sent twice at once.
        b.AddAttribute(340, "disabled", _publishing);
        Icon(b, 341, "check", 13);
        b.AddContent(344, " Publish new version");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
        b.CloseElement();
    }

    private void RenderAddStateForm(RenderTreeBuilder b)
    {
        b.OpenElement(174, "div");
        b.AddAttribute(175, "style", "flex:1;overflow:auto");
        b.AddMarkupContent(176, "<div class=\"uppercase-label\">Add state</div>");

        b.AddMarkupContent(177, "<label class=\"uppercase-label\" style=\"margin-top:8px;display:block\">Id</label>");
        b.OpenElement(178, "input");
        b.AddAttribute(179, "class", "input mono");
        b.AddAttribute(180, "placeholder", "e.g. in_review");
        b.AddAttribute(181, "value", BindConverter.FormatValue(_newStateId));
        // Stored as typed. ConfirmAddState trims and validates the id only when the user confirms.
        b.AddAttribute(182, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _newStateId = v, _newStateId));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        b.AddMarkupContent(184, "<label class=\"uppercase-label\" style=\"margin-top:8px;display:block\">Name</label>");
        b.OpenElement(185, "input");
        b.AddAttribute(186, "class", "input");
        b.AddAttribute(187, "placeholder", "Human label");
        b.AddAttribute(188, "value", BindConverter.FormatValue(_newStateName));
        b.AddAttribute(189, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _newStateName = v, _newStateName));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();

        b.OpenElement(191, "div");
        b.AddAttribute(192, "class", "row");
        b.AddAttribute(193, "style", "gap:16px;margin-top:10px");
        b.OpenElement(194, "label");
        b.AddAttribute(195, "class", "row");
        b.AddAttribute(196, "style", "gap:6px;align-items:center");
        b.OpenElement(197, "input");
        b.AddAttribute(198, "type", "checkbox");
        b.AddAttribute(199, "checked", BindConverter.FormatValue(_newStateInitial));
        b.AddAttribute(200, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _newStateInitial = v, _newStateInitial));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(201, " Initial");
        b.CloseElement();
        b.OpenElement(203, "label");
        b.AddAttribute(204, "class", "row");
        b.AddAttribute(205, "style", "gap:6px;align-items:center");
        b.OpenElement(206, "input");
        b.AddAttribute(207, "type", "checkbox");
        b.AddAttribute(208, "checked", BindConverter.FormatValue(_newStateTerminal));
        b.AddAttribute(209, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => _newStateTerminal = v, _newStateTerminal));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(210, " Terminal");
        b.CloseElement();
        b.CloseElement();

        b.OpenElement(212, "div");
        b.AddAttribute(213, "class", "row");
        b.AddAttribute(214, "style", "gap:8px;margin-top:12px");
        b.OpenElement(215, "button");
        b.AddAttribute(216, "class", "btn primary");
        b.AddAttribute(217, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAddState));
        Icon(b, 218, "plus", 13);
        b.AddContent(221, " Add state");
        b.CloseElement();
        b.OpenElement(223, "button");
        b.AddAttribute(224, "class", "btn");
        b.AddAttribute(225, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSkeletonForm));
        b.AddContent(226, "Cancel");
        b.CloseElement();
        b.CloseElement();

        b.CloseElement();
    }

    private void RenderAddTransitionForm(RenderTreeBuilder b)
    {
        b.OpenElement(227, "div");
        b.AddAttribute(228, "style", "flex:1;overflow:auto");
        b.AddMarkupContent(229, "<div class=\"uppercase-label\">Add transition</div>");

        // With no states, the From and To selects would have no options, so only a Cancel button
        // is shown.
        if (_states.Count == 0)
        {
            b.AddMarkupContent(230, "<p class=\"dim\" style=\"margin:6px 0\">Add at least one state first.</p>");
            b.OpenElement(231, "button");
            b.AddAttribute(232, "class", "btn");
            b.AddAttribute(233, "style", "margin-top:8px");
            b.AddAttribute(234, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSkeletonForm));
            b.AddContent(235, "Cancel");
            b.CloseElement();
        }
        else
        {
            b.AddMarkupContent(236, "<label class=\"uppercase-label\" style=\"margin-top:8px;display:block\">Id</label>");
            b.OpenElement(237, "input");
            b.AddAttribute(238, "class", "input mono");
            b.AddAttribute(239, "placeholder", "e.g. approve");
            b.AddAttribute(240, "value", BindConverter.FormatValue(_newTransId));
            b.AddAttribute(241, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _newTransId = v, _newTransId));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();

            b.AddMarkupContent(243, "<label class=\"uppercase-label\" style=\"margin-top:8px;display:block\">Name</label>");
            b.OpenElement(244, "input");
            b.AddAttribute(245, "class", "input");
            b.AddAttribute(246, "placeholder", "Label shown on the edge");
            b.AddAttribute(247, "value", BindConverter.FormatValue(_newTransName));
            b.AddAttribute(248, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _newTransName = v, _newTransName));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();

            b.OpenElement(250, "div");
            b.AddAttribute(251, "class", "row");
            b.AddAttribute(252, "style", "gap:8px;margin-top:8px");

            b.OpenElement(253, "div");
            b.AddAttribute(254, "style", "flex:1");
            b.AddMarkupContent(255, "<label class=\"uppercase-label\" style=\"display:block\">From</label>");
            b.OpenElement(256, "select");
            b.AddAttribute(257, "class", "input select mono");
            b.AddAttribute(258, "style", "width:100%");
            // BeginAddTransition preselects the first state in both selects. If the user changes
            // neither, From and To both hold that id; with states draft and review, the new
            // transition runs draft → draft.
            b.AddAttribute(259, "value", BindConverter.FormatValue(_newTransFrom));
            b.AddAttribute(260, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _newTransFrom = v, _newTransFrom));
            b.SetUpdatesAttributeName("value");
            foreach (var state in _states)
            {
                b.OpenElement(261, "option");
                b.AddAttribute(262, "value", state.Id);
                b.AddContent(263, state.Id);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.OpenElement(265, "div");
            b.AddAttribute(266, "style", "flex:1");
            b.AddMarkupContent(267, "<label class=\"uppercase-label\" style=\"display:block\">To</label>");
            b.OpenElement(268, "select");
            b.AddAttribute(269, "class", "input select mono");
            b.AddAttribute(270, "style", "width:100%");
            b.AddAttribute(271, "value", BindConverter.FormatValue(_newTransTo));
            b.AddAttribute(272, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _newTransTo = v, _newTransTo));
            b.SetUpdatesAttributeName("value");
            foreach (var state in _states)
            {
                b.OpenElement(273, "option");
                b.AddAttribute(274, "value", state.Id);
                b.AddContent(275, state.Id);
                b.CloseElement();
            }
            b.CloseElement();
            b.CloseElement();

            b.CloseElement();

            b.AddMarkupContent(277, "<label class=\"uppercase-label\" style=\"margin-top:8px;display:block\">Condition (optional)</label>");
            b.OpenElement(278, "input");
            b.AddAttribute(279, "class", "input mono");
            b.AddAttribute(280, "placeholder", "predicate, e.g. isAdmin");
            b.AddAttribute(281, "value", BindConverter.FormatValue(_newTransCondition));
            b.AddAttribute(282, "onchange", EventCallback.Factory.CreateBinder(this, (string v) => _newTransCondition = v, _newTransCondition));
            b.SetUpdatesAttributeName("value");
            b.CloseElement();

            b.OpenElement(284, "div");
            b.AddAttribute(285, "class", "row");
            b.AddAttribute(286, "style", "gap:8px;margin-top:12px");
            b.OpenElement(287, "button");
            b.AddAttribute(288, "class", "btn primary");
            b.AddAttribute(289, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmAddTransition));
            Icon(b, 290, "plus", 13);
            b.AddContent(293, " Add transition");
            b.CloseElement();
            b.OpenElement(295, "button");
            b.AddAttribute(296, "class", "btn");
            b.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelSkeletonForm));
            b.AddContent(298, "Cancel");
            b.CloseElement();
            b.CloseElement();
        }

        b.CloseElement();
    }

    private void RenderEffects(RenderTreeBuilder b)
    {
        b.OpenElement(300, "div");
        b.AddAttribute(301, "style", "flex:1;overflow:auto");

        b.OpenElement(302, "div");
        b.AddAttribute(303, "class", "uppercase-label");
        b.AddContent(304, "Effects of ");
        b.OpenElement(305, "span");
        b.AddAttribute(306, "class", "mono");
        b.AddContent(307, _selectedTransition);
        b.CloseElement();
        b.CloseElement();

        if (_effects.Count == 0)
            b.AddMarkupContent(308, "<p class=\"dim\" style=\"margin:4px 0\">No effects yet — add one from the catalog below.</p>");

        for (var i = 0; i < _effects.Count; i++)
        {
            // The for-loop counter is shared across iterations. Capturing i would leave every
            // callback seeing the final count, so idx is copied per iteration for the closures
            // below.
            var idx = i;
            var slot = _effects[idx];

            b.OpenElement(309, "div");
            b.AddAttribute(310, "style", "margin:6px 0");

            b.OpenElement(311, "div");
            b.AddAttribute(312, "class", "row");
            b.AddAttribute(313, "style", "gap:6px;align-items:center");
            b.OpenElement(314, "span");
            b.AddAttribute(315, "class", "dim mono fs-10");
            b.AddContent(316, "#");
            b.AddContent(317, slot.Original.Id);
            b.CloseElement();
            b.AddMarkupContent(318, "<div class=\"spacer\"></div>");
            b.OpenElement(319, "button");
            b.AddAttribute(320, "class", "btn btn-icon btn-sm ghost danger");
            b.AddAttribute(321, "title", "Remove effect");
            b.AddAttribute(322, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveEffect(idx)));
            Icon(b, 323, "x", 12);
            b.CloseElement();
            b.CloseElement();

            b.OpenComponent<ActionStepEditor>(327);
            b.AddComponentParameter(328, "Invocation", slot.Invocation);
            // Each editor reports changes by row index. OnEffectChanged replaces that row's
            // invocation.
            b.AddComponentParameter(329, "InvocationChanged",
                EventCallback.Factory.Create<ActionInvocation>(this, inv => OnEffectChanged(idx, inv)));
            b.AddComponentParameter(330, "AllowCompensation", true);
            b.CloseComponent();

            b.CloseElement();
        }

        b.AddMarkupContent(331, "<div class=\"uppercase-label\" style=\"margin-top:10px\">Add effect</div>");
        b.OpenComponent<ActionPalette>(332);
        b.AddComponentParameter(333, "OnPick", EventCallback.Factory.Create<string>(this, OnAddEffect));
        // Gives the palette a fresh list of the current invocations on each render, in row order.
        b.AddComponentParameter(334, "InUse", (IReadOnlyList<ActionInvocation>)_effects.Select(e => e.Invocation).ToList());
        b.CloseComponent();

        b.CloseElement();
    }

    // ===== Loading =====================================================================

    protected override async Task OnParametersSetAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        // Without an id, the method sets an error and returns. It does not touch _detail, the
        // lists or the loading flag.
        if (string.IsNullOrWhiteSpace(SchemeId)) { _error = "No scheme id."; return; }
        _loading = true; _error = null; _message = null; _findings = Array.Empty<string>();
        // The finally block clears the loading flag and flags the diagram for redraw even when the
        // load throws. If the load fails, the previous _detail and lists remain.
        try
        {
            // A null result leaves _json empty and _rt null. The lists become empty, and the
            // render shows "Scheme not found."
            _detail = await SchemeService.GetAsync(SchemeId);
            _json = _detail?.Json ?? "";
            RebuildRoundTrip();
            RefreshViews();
            // Resetting the selection, effect rows, form and dirty flag here discards every
            // unsaved edit. This also happens on Reload and after a successful publish.
            _selectedTransition = null;
            _effects = new();
            _skeletonForm = SkeletonForm.None;
            _formError = null;
            _dirty = false;
        }
        catch (Exception ex) { _error = "Failed to load: " + ex.Message; }
        finally { _loading = false; _diagramDirty = true; }
    }

    private void RebuildRoundTrip()
    {
        // Blank text gives null without an attempt to parse. Only JsonException and
        // ArgumentException are turned into null; any other exception propagates to the caller.
        try { _rt = string.IsNullOrWhiteSpace(_json) ? null : new LifecycleSchemeJsonRoundTrip(_json); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or ArgumentException) { _rt = null; }
    }

    private void RefreshViews()
    {
        // The results are copied into lists, so render and BuildDiagram work on fixed snapshots
        // rather than re-enumerating _rt.
        _states = _rt?.States().ToList() ?? new();
        _transitions = _rt?.Transitions().ToList() ?? new();
    }

    // ===== Transition editing ==========================================================

    private void SelectTransition(string transitionId)
    {
        // Null-conditional because the layout reference exists only after a successful load has
        // rendered it.
        _ld?.CloseNav();
        // Pending edits for the outgoing transition must be written into _rt before the selection
        // changes. Otherwise LoadEffectsForSelected would discard them. In the JSON view the text
        // holds the edits, so it is reparsed as leaving through Structured does.
        if (_showJson) SetJsonView(false); else FlushSelectedEffects();
        _skeletonForm = SkeletonForm.None;
        _formError = null;
        _selectedTransition = transitionId;
        _showJson = false;
        LoadEffectsForSelected();
    }

    // Skeleton form flow --------------------------------------------------------------

    private void BeginAddState()
    {
        // Leaving the JSON view first reparses the text, so the new form, and the edit it leads
        // to, work on what the user typed.
        if (_showJson) SetJsonView(false);
        _skeletonForm = SkeletonForm.AddState;
        _formError = null;
        _newStateId = "";
        _newStateName = "";
        _newStateInitial = false;
        _newStateTerminal = false;
    }

    private void BeginAddTransition()
    {
        if (_showJson) SetJsonView(false);
        _skeletonForm = SkeletonForm.AddTransition;
        _formError = null;
        _newTransId = "";
        _newTransName = "";
        _newTransCondition = "";
        // Both selects start on the first state, so each submits a real state id even if
        // untouched. With no states they stay empty, but that form shows only Cancel.
        _newTransFrom = _states.Count > 0 ? _states[0].Id : "";
        _newTransTo = _states.Count > 0 ? _states[0].Id : "";
    }

    private void CancelSkeletonForm()
    {
        _skeletonForm = SkeletonForm.None;
        _formError = null;
    }

    private void ConfirmAddState()
    {
        // The input is trimmed before validation: "  in_review " becomes "in_review". A blank name
        // falls back to the id. The form closes only when the edit succeeds; on failure it stays
        // open with _formError set.
        var id = _newStateId.Trim();
        if (!IsValidId(id))
        {
            _formError = "Id is required and may contain only letters, digits, and _ . : -";
            return;
        }
        var name = string.IsNullOrWhiteSpace(_newStateName) ? id : _newStateName.Trim();
        // The null-forgiving operator holds because ApplyStructuralEdit returns before running the
        // lambda when _rt is null.
        if (ApplyStructuralEdit(() => _rt!.AddState(id, name, _newStateInitial, _newStateTerminal)))
            _skeletonForm = SkeletonForm.None;
    }

    private void ConfirmAddTransition()
    {
        var id = _newTransId.Trim();
        if (!IsValidId(id))
        {
            _formError = "Id is required and may contain only letters, digits, and _ . : -";
            return;
        }
        var name = string.IsNullOrWhiteSpace(_newTransName) ? id : _newTransName.Trim();
        // A blank condition is sent as null rather than as an empty string.
        var cond = string.IsNullOrWhiteSpace(_newTransCondition) ? null : _newTransCondition.Trim();
        if (ApplyStructuralEdit(() => _rt!.AddTransition(id, name, _newTransFrom, _newTransTo, cond)))
            _skeletonForm = SkeletonForm.None;
    }

    /// <summary>
    /// The bool result is discarded. Failures still show up through _formError, which
    /// ApplyStructuralEdit sets.
    /// </summary>
    private void RemoveStateUi(string id)
        => ApplyStructuralEdit(() => _rt!.RemoveState(id));

    private void RemoveTransitionUi(string id)
    {
        // Reset the effect editor if the removed transition is the one being edited.
        if (string.Equals(_selectedTransition, id, StringComparison.Ordinal))
        {
            _selectedTransition = null;
            _effects = new();
        }
        // The selection was cleared first, so the flush inside ApplyStructuralEdit returns early
        // and does not write effects into the transition being removed.
        ApplyStructuralEdit(() => _rt!.RemoveTransition(id));
    }

    /// <summary>Flush pending effect edits into the round-trip, apply the structural mutation,
    /// re-serialize, and mark dirty. Returns success.</summary>
    private bool ApplyStructuralEdit(Action edit)
    {
        // Structural edits need the parsed model. In the JSON view it is reparsed from the text
        // first. When that text does not parse, the user must fix it there first.
        if (_showJson) RebuildRoundTrip();
        if (_rt is null)
        {
            _formError = "The scheme JSON isn't parseable — fix it in the JSON view first.";
            return false;
        }
        // Effects are flushed before the edit, so effect changes on the selected transition
        // survive the re-serialization below. In the JSON view they are already in the text.
        if (!_showJson) FlushSelectedEffects();
        // Only ArgumentException and InvalidOperationException become form errors. Any other
        // exception propagates out of the click handler.
        try { edit(); }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            _formError = ex.Message;
            return false;
        }
        // After a successful edit, _json, the lists and the diagram are all brought in line with
        // _rt.
        _json = _rt.Serialize();
        RefreshViews();
        MarkDirty();
        _formError = null;
        _diagramDirty = true;
        return true;
    }

    /// <summary>
    /// Only letters, digits, underscore, dot, colon and hyphen are allowed, with at least one
    /// character. "in_review" passes; "in review" fails because of the space.
    /// </summary>
    private static bool IsValidId(string id) => !string.IsNullOrWhiteSpace(id) && Regex.IsMatch(id, "^[A-Za-z0-9_.:-]+$");

    /// <summary>
    /// Replaces the effect rows with the selected transition's effects read from _rt, dropping the
    /// current rows. Callers must flush before calling it, or unflushed edits are lost.
    /// </summary>
    private void LoadEffectsForSelected()
    {
        _effects = new();
        if (_rt is null || _selectedTransition is null) return;
        foreach (var b in _rt.GetTransitionEffects(_selectedTransition))
            _effects.Add(new EffectSlot { Original = b, Invocation = ActionInvocationMapper.FromEffect(b) });
    }

    private void OnEffectChanged(int index, ActionInvocation inv)
    {
        // Indexes outside the current list are ignored, so a callback whose row has since been
        // removed changes nothing.
        if (index >= 0 && index < _effects.Count) { _effects[index].Invocation = inv; MarkDirty(); }
    }

    private void RemoveEffect(int index)
    {
        // Removing a row shifts later rows down by one. The next render rebuilds every callback
        // with the new indexes.
        if (index >= 0 && index < _effects.Count) { _effects.RemoveAt(index); MarkDirty(); }
    }

    private void OnAddEffect(string actionId)
    {
        // The new row exists only in _effects until the next flush writes it into _rt.
        var baseline = NewEffectBaseline(actionId);
        _effects.Add(new EffectSlot { Original = baseline, Invocation = ActionInvocationMapper.FromEffect(baseline) });
        MarkDirty();
    }

    private void MarkDirty() => _dirty = true;

    private EffectStep NewEffectBaseline(string actionId)
    {
        // The step id is "e" plus the first six hex characters of a new GUID, for example
        // "e3f9a1c". It is not checked against the ids already in the scheme.
        var stepId = "e" + Guid.NewGuid().ToString("N")[..6];
        var emptyArgs = new Dictionary<string, string>(StringComparer.Ordinal);

        // These two catalog ids get their own effect kinds, with an empty operation and an empty
        // target. ActionId still keeps the full id.
        if (string.Equals(actionId, "core:set-field", StringComparison.Ordinal))
            return new EffectStep(stepId, "", "", emptyArgs, null,
                EffectKind.SetField) with { ActionId = actionId };
        if (string.Equals(actionId, "core:webhook", StringComparison.Ordinal))
            return new EffectStep(stepId, "", "", emptyArgs, null,
                EffectKind.Webhook) with { ActionId = actionId };

        // Any other id is split at its first colon. "plugin:sync" gives operation "plugin" and
        // target "sync". An id without a colon, such as "notify", becomes the operation with an
        // empty target.
        var colon = actionId.IndexOf(':', StringComparison.Ordinal);
        var operation = colon < 0 ? actionId : actionId[..colon];
        var targetRef = colon >= 0 ? actionId[(colon + 1)..] : "";
        return new EffectStep(stepId, operation, targetRef, emptyArgs, null,
            EffectKind.PluginOp) with { ActionId = actionId };
    }

    private void FlushSelectedEffects()
    {
        // Does nothing when there is no parsed model or no selection.
        if (_rt is null || _selectedTransition is null) return;
        // Also skips the write when the selected transition is no longer in _rt, for example after
        // the JSON text was changed to drop it.
        if (!_rt.Transitions().Any(t => string.Equals(t.Id, _selectedTransition, StringComparison.Ordinal)))
            return;
        // Converts every row back to an effect step, in row order, and replaces the transition's
        // effect list. _json is then reserialized so the text matches _rt.
        var effects = _effects.Select(s => ActionInvocationMapper.ToEffect(s.Invocation, s.Original)).ToList();
        _rt.SetTransitionEffects(_selectedTransition, effects);
        _json = _rt.Serialize();
    }

    private void SetJsonView(bool json)
    {
        // When entering the JSON view, structured edits are written into the text first. When
        // leaving it, the text is reparsed and becomes the source of truth for the lists, the
        // effects and the diagram. Clicking the view already shown does neither.
        if (json) { if (!_showJson) FlushSelectedEffects(); }
        else if (_showJson)
        {
            RebuildRoundTrip();
            RefreshViews();
            LoadEffectsForSelected();
            _diagramDirty = true;
        }
        // Any view switch, including a click on the view already shown, closes the skeleton form
        // and clears its error.
        _skeletonForm = SkeletonForm.None;
        _formError = null;
        _showJson = json;
    }

    /// <summary>Publish a new immutable version (lint-gated). A finding list keeps the editor open;
    /// on success the detail reloads with the new version.</summary>
    private async Task PublishAsync()
    {
        // Clears the previous message and findings, so only the outcome of this attempt is shown.
        _publishing = true; _message = null; _findings = Array.Empty<string>();
        try
        {
            // In the structured view, pending effect rows are written into _json first. In the
            // JSON view, the text is sent exactly as typed, without being parsed here.
            if (!_showJson) FlushSelectedEffects();
            var result = await SchemeService.PublishAsync(_json);
            if (result.Published)
            {
                // LoadAsync clears _message, so the success message is set only after the reload.
                // The reload also resets the selection and the dirty flag.
                await LoadAsync();
                _message = $"Published v{result.Version}.";
            }
            else if (result.LintFindings.Count > 0)
            {
                // A rejected publish keeps every edit and leaves the page dirty. The editor stays
                // as it was, with the findings listed above it.
                _findings = result.LintFindings;
            }
            else
            {
                _message = result.Error ?? "Publish failed.";
            }
        }
        catch (Exception ex) { _message = "Publish failed: " + ex.Message; }
        finally { _publishing = false; }
    }

    // ===== Diagram =====================================================================

    // Maps states and transitions to the FlowDiagram node/edge shape.
    // Initial → "start", terminal → "end", any other state → "step".
    private static (object[] Nodes, object[] Edges) BuildDiagram(
        IReadOnlyList<SchemeStateView> states, IReadOnlyList<SchemeTransitionView> transitions)
    {
        var nodes = new List<object>(states.Count);
        foreach (var s in states)
        {
            // The initial check comes first, so a state marked both initial and terminal becomes
            // "start".
            var type = s.IsInitial ? "start" : s.IsTerminal ? "end" : "step";
            // Falls back to the id when the name is blank or whitespace.
            var name = string.IsNullOrWhiteSpace(s.Name) ? s.Id : s.Name;
            nodes.Add(new { id = s.Id, name, type });
        }
        var edges = new List<object>(transitions.Count);
        foreach (var t in transitions)
        {
            // Appends the effect count to the label when there are effects. "approve" with 2
            // effects becomes "approve ·2fx". Every edge gets the type "normal".
            var label = t.EffectCount > 0 ? $"{t.Name} ·{t.EffectCount}fx" : t.Name;
            edges.Add(new { fromStateId = t.FromStateId, toStateId = t.ToStateId, label, type = "normal" });
        }
        return (nodes.ToArray(), edges.ToArray());
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Returns unless a redraw was requested and a scheme is loaded. The flag is cleared before
        // the interop awaits, so a render during those calls does not start a second redraw.
        if (!_diagramDirty || _detail is null) return;
        _diagramDirty = false;
        try
        {
            // Destroy runs before every create, including the first, so the container is cleared
            // before the script draws into it again.
            await JS.InvokeVoidAsync("FlowDiagram.destroy", DiagramContainerId);
            var (nodes, edges) = BuildDiagram(_states, _transitions);
            // The nodes and edges come from the current list snapshots, and "TB" is passed as the
            // direction option.
            await JS.InvokeVoidAsync("FlowDiagram.create", DiagramContainerId, nodes, edges, new { direction = "TB" });
            _diagramRendered = true;
        }
        catch { /* FlowDiagram.js missing / JSDisconnect — the list panel still shows the states */ }
    }

    public async ValueTask DisposeAsync()
    {
        // Skips the interop call when no diagram was ever created.
        if (!_diagramRendered) return;
        try { await JS.InvokeVoidAsync("FlowDiagram.destroy", DiagramContainerId); }
        catch { /* circuit already gone */ }
    }
}
