/*
 * An admin page that lists saga instances, filters them by status and draws a flow diagram for
 * each one, and that hosts a popup for composing, saving and running saga definitions.
 * Initialisation loads the instances and then the saved definitions. Every reload, and every
 * change of status tab, sets _flowsDirty, and OnAfterRenderAsync consumes it: it destroys the
 * earlier diagrams through JS interop and creates new ones in the host divs that RenderSagaList
 * has just emitted. The popup keeps one working definition in _sagaId, _name, _description and
 * _steps. Switching to the JSON tab serializes that model into _json, and switching back parses
 * the text into it again. Run sends a steps array to the saga service, Save sends the whole JSON
 * to the definition service, and Cancel runs only after the confirm dialog accepts.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Sagas admin page. Lists saga instances behind status tabs (All │ Running │
/// Completed │ Failed) with a flow diagram per instance. Instances can be executed
/// or cancelled, and cancelling goes through a confirm dialog. A builder popup
/// composes plugin-operation steps, saves reusable definitions and runs them.
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/sagas")]
public class Sagas : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used only for the FlowDiagram.create and FlowDiagram.destroy interop calls in
    /// OnAfterRenderAsync and DisposeAsync.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Read by EnsureSignedIn to gate Run and Save, and by RunNowAsync for the user, tenant and
    /// email passed with a new instance.
    /// </summary>
    [Inject] private IIdentityContext Identity { get; set; } = null!;
    [Inject] private IUiSagaDefinitionService DefinitionService { get; set; } = null!;
    [Inject] private IUiSagaService SagaService { get; set; } = null!;

    /// <summary>
    /// Set by the reference capture around the page body, so the Retry button in the error content
    /// can call Recover on the boundary.
    /// </summary>
    private ErrorBoundary? _errorBoundary;
    /// <summary>
    /// Assigned by the reference capture on the dialog, which is rendered on every pass. It is read
    /// only from Cancel button clicks, and those can only happen after a render.
    /// </summary>
    private ConfirmDialog _confirm = null!;

    /// <summary>
    /// Starts true so the first render shows the loading skeleton instead of the empty state while
    /// LoadSagas is still awaiting the service.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// When set, the render shows this text in place of the saga list. A later successful LoadSagas
    /// clears it.
    /// </summary>
    private string? _error;
    private IReadOnlyList<UiSagaInstance>? _sagas;

    /// <summary>
    /// Holds one of "all", "running", "completed" or "failed". Any other value falls through to the
    /// full list in VisibleSagas.
    /// </summary>
    private string _tab_filter = "all";

    private enum BuilderTab { Builder, Json }

    /// <summary>
    /// One builder row: a main plugin operation plus an optional compensation operation. The
    /// compensation fields keep their values when the checkbox is cleared, but ToBuilderStep emits
    /// them only while HasCompensation is true.
    /// </summary>
    private sealed class StepModel
    {
        public string Plugin { get; set; } = "";
        /// <summary>
        /// "Query" is also the fallback ApplyNode uses for a missing or unknown operation, so a
        /// blank step and a parsed one default alike.
        /// </summary>
        public string Operation { get; set; } = "Query";
        /// <summary>
        /// Ordinal keys, so "Id" and "id" are separate parameters. ParamsFromNode builds its
        /// dictionaries with the same comparer.
        /// </summary>
        public Dictionary<string, string> PluginParams { get; set; } = new(StringComparer.Ordinal);
        public bool HasCompensation { get; set; }
        public string CompPlugin { get; set; } = "";
        public string CompOperation { get; set; } = "Query";
        public Dictionary<string, string> CompPluginParams { get; set; } = new(StringComparer.Ordinal);
    }

    // The operation names the builder offers for a plugin step.
    private static readonly string[] PluginOperations =
    [
        "List", "Query", "ById", "Upsert", "Delete", "Exec", "Hydrate",
    ];

    /// <summary>
    /// Controls whether the modal is rendered at all. Closing only hides it, and the working
    /// definition stays until OpenBuilder resets it.
    /// </summary>
    private bool _builderOpen;
    private BuilderTab _tab = BuilderTab.Builder;
    /// <summary>
    /// True while Run or Save awaits a service call. Both footer buttons are disabled meanwhile, so
    /// a second click cannot start an overlapping request.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Shown as a danger banner inside the modal. It carries validation, parse, sign-in and service
    /// failures from the builder actions.
    /// </summary>
    private string? _builderError;

    // The popup's working definition (a single source of truth for the
    // Builder / JSON tab pair).
    private string _sagaId = "", _name = "", _description = "", _json = "";
    /// <summary>
    /// Step objects double as render keys through SetKey(step), so their reference identity
    /// matters. RemoveStep and the step editors work on these same instances rather than on copies.
    /// </summary>
    private readonly List<StepModel> _steps = new();

    /// <summary>
    /// Starts empty, so the saved-definitions card stays hidden until LoadDefinitionsAsync returns
    /// at least one row.
    /// </summary>
    private IReadOnlyList<UiSagaDefinitionRow> _savedDefinitions = Array.Empty<UiSagaDefinitionRow>();
    /// <summary>
    /// Rendered inside the saved-definitions card, so it shows only while at least one definition
    /// is listed.
    /// </summary>
    private string? _definitionMessage;
    /// <summary>
    /// DOM ids of the diagrams that FlowDiagram.create succeeded on. Each one is destroyed before
    /// the next rebuild and again on dispose.
    /// </summary>
    private readonly List<string> _renderedFlowIds = new();
    /// <summary>
    /// Set whenever the visible list may differ from the drawn diagrams. Cleared at the start of
    /// the next OnAfterRenderAsync, which does the rebuild.
    /// </summary>
    private bool _flowsDirty;

    /// <summary>
    /// Builds the markup by hand with fixed sequence numbers. Each number must stay tied to the
    /// same spot in the tree, or the diff treats moved content as new. Order of output: title,
    /// styles, the error boundary around the page body, the modal when open, then the confirm
    /// dialog.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Sagas")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, """
            <style>
                .saga-flow { width: 100%; height: 100px; background: var(--surface-2); border: 1px solid var(--border); border-radius: 4px; }
                .saga-step-card { border-left: 3px solid var(--border); padding: 12px; }
                .saga-seg { display: inline-flex; border: 1px solid var(--border); border-radius: 6px; overflow: hidden; }
                .saga-seg-btn { display: inline-flex; align-items: center; gap: 5px; padding: 4px 12px; font-size: 12px; background: transparent; border: 0; border-right: 1px solid var(--border); color: var(--text-3); cursor: pointer; }
                .saga-seg-btn:last-child { border-right: 0; }
                .saga-seg-btn.active { background: var(--surface-2); color: var(--text); }
                .saga-field label { display: block; font-size: 11px; color: var(--text-3); margin-bottom: 3px; }
                .saga-field { margin-bottom: 8px; }
            </style>
            """);

        // Only the page body sits inside the boundary. An exception from the modal or the confirm
        // dialog is not caught by this Retry view.
        builder.OpenComponent<ErrorBoundary>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(page =>
        {
            page.OpenComponent<PageBar>(6);
            page.AddComponentParameter(7, "Title", "Sagas");
            page.AddComponentParameter(8, "Crumb", "Administration");
            page.AddAttribute(9, "Meta", (RenderFragment)(meta =>
                meta.AddMarkupContent(10, "<span>Multi-step workflow orchestration</span>")));
            page.AddAttribute(11, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenElement(12, "button");
                actions.AddAttribute(13, "class", "btn accent");
                actions.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenBuilder));
                actions.OpenComponent<GfIcon>(15);
                actions.AddComponentParameter(16, "Name", "plus");
                actions.AddComponentParameter(17, "Size", 13);
                actions.CloseComponent();
                actions.AddContent(18, " Build saga");
                actions.CloseElement();
            }));
            page.CloseComponent();

            page.OpenElement(19, "div");
            page.AddAttribute(20, "class", "page-body");

            page.OpenElement(21, "div");
            page.AddAttribute(22, "class", "banner mb-16");
            page.OpenElement(23, "span");
            page.AddAttribute(24, "class", "icon");
            page.OpenComponent<GfIcon>(25);
            page.AddComponentParameter(26, "Name", "bolt");
            page.AddComponentParameter(27, "Size", 13);
            page.CloseComponent();
            page.CloseElement();
            page.AddMarkupContent(28, "<div>Sagas chain plugin operations and system tools behind compensations — each step can roll back on failure. Build &amp; run an ad-hoc saga, or save a reusable definition.</div>");
            page.CloseElement();

            // The card renders only when at least one saved definition exists.
            if (_savedDefinitions.Count > 0)
            {
                page.OpenElement(29, "div");
                page.AddAttribute(30, "class", "card");
                page.AddAttribute(31, "style", "padding:12px;margin-bottom:16px");
                page.AddMarkupContent(32, "<div class=\"uppercase-label mb-6\">Saved definitions</div>");
                page.OpenElement(33, "div");
                page.AddAttribute(34, "style", "display:flex;gap:6px;flex-wrap:wrap");
                foreach (var def in _savedDefinitions)
                {
                    page.OpenElement(35, "div");
                    page.AddAttribute(36, "class", "chip");
                    page.AddAttribute(37, "style", "display:flex;gap:6px;align-items:center");
                    // Keyed by SagaId, so the chips keep their DOM identity when
                    // LoadDefinitionsAsync returns the rows in a new order.
                    page.SetKey(def.SagaId);
                    page.OpenElement(38, "span");
                    page.AddAttribute(39, "class", "mono");
                    page.AddContent(40, def.Name);
                    page.CloseElement();
                    page.OpenElement(41, "span");
                    page.AddAttribute(42, "class", "dim fs-10");
                    page.AddContent(43, "v");
                    page.AddContent(44, def.Version);
                    page.CloseElement();
                    page.OpenElement(45, "button");
                    page.AddAttribute(46, "class", "btn btn-sm");
                    page.AddAttribute(47, "title", "Load into builder");
                    // The lambda captures this iteration's def, so each chip's buttons load or run
                    // its own SagaId.
                    page.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadDefinitionAsync(def.SagaId)));
                    page.OpenComponent<GfIcon>(49);
                    page.AddComponentParameter(50, "Name", "edit");
                    page.AddComponentParameter(51, "Size", 11);
                    page.CloseComponent();
                    page.CloseElement();
                    page.OpenElement(52, "button");
                    page.AddAttribute(53, "class", "btn btn-sm accent");
                    page.AddAttribute(54, "title", "Run from definition");
                    page.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RunFromDefinitionAsync(def.SagaId)));
                    page.OpenComponent<GfIcon>(56);
                    page.AddComponentParameter(57, "Name", "play");
                    page.AddComponentParameter(58, "Size", 11);
                    page.CloseComponent();
                    page.AddContent(59, " Run");
                    page.CloseElement();
                    page.CloseElement();
                }
                page.CloseElement();
                if (_definitionMessage is not null)
                {
                    page.OpenElement(60, "div");
                    page.AddAttribute(61, "class", "mono");
                    page.AddAttribute(62, "style", "font-size:11px;margin-top:6px;color:var(--text-2)");
                    page.AddContent(63, _definitionMessage);
                    page.CloseElement();
                }
                page.CloseElement();
            }

            // Precedence: the loading skeleton first, then the error card, then the tabbed list
            // when at least one instance exists, and otherwise the empty state.
            if (_loading)
            {
                page.AddMarkupContent(64, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
            }
            else if (_error is not null)
            {
                page.OpenElement(65, "div");
                page.AddAttribute(66, "class", "card");
                page.AddAttribute(67, "style", "padding:14px;color:var(--danger-text)");
                page.AddContent(68, _error);
                page.CloseElement();
            }
            else if (_sagas is not null && _sagas.Any())
            {
                page.OpenElement(69, "div");
                page.AddAttribute(70, "class", "tabs");
                page.AddAttribute(71, "style", "margin-bottom:20px");

                page.OpenElement(72, "button");
                page.AddAttribute(73, "class", TabCls("all"));
                page.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab("all")));
                page.AddContent(75, "All ");
                page.OpenElement(76, "span");
                page.AddAttribute(77, "class", "count");
                page.AddContent(78, _sagas.Count);
                page.CloseElement();
                page.CloseElement();

                page.OpenElement(79, "button");
                page.AddAttribute(80, "class", TabCls("running"));
                page.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab("running")));
                page.AddContent(82, "Running");
                page.CloseElement();

                page.OpenElement(83, "button");
                page.AddAttribute(84, "class", TabCls("completed"));
                page.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab("completed")));
                page.AddContent(86, "Completed");
                page.CloseElement();

                page.OpenElement(87, "button");
                page.AddAttribute(88, "class", TabCls("failed"));
                page.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab("failed")));
                page.AddContent(90, "Failed");
                page.CloseElement();

                page.CloseElement();
                // Receives the lazy filtered sequence, which the fragment materializes once with
                // ToList when it runs.
                page.AddContent(91, RenderSagaList(VisibleSagas()));
            }
            else
            {
                page.OpenComponent<GfEmptyState>(92);
                page.AddComponentParameter(93, "Icon", "saga");
                page.AddComponentParameter(94, "Message", "No saga instances yet.");
                page.AddComponentParameter(95, "Hint", "Build one to get started.");
                page.CloseComponent();
            }
            page.CloseElement();
        }));
        // Shown instead of the page body when a descendant throws. Retry asks the captured
        // boundary to recover and render its content again.
        builder.AddAttribute(96, "ErrorContent", (RenderFragment<Exception>)(ex => content =>
        {
            content.OpenElement(97, "div");
            content.AddAttribute(98, "class", "card");
            content.AddAttribute(99, "style", "padding:14px;margin:16px;color:var(--danger-text)");
            content.AddMarkupContent(100, "An error occurred loading this page. ");
            content.OpenElement(101, "button");
            content.AddAttribute(102, "class", "btn btn-sm");
            content.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _errorBoundary?.Recover()));
            content.AddContent(104, "Retry");
            content.CloseElement();
            content.CloseElement();
        }));
        builder.AddComponentReferenceCapture(105, value => _errorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();

        // The modal is rendered only while _builderOpen is true. Its inputs bind straight to the
        // working-definition fields, so closing and reopening through OpenBuilder starts blank.
        if (_builderOpen)
        {
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "modal-scrim");
            // A click on the backdrop closes the builder and keeps the working fields as they are.
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseBuilder));
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "modal");
            builder.AddAttribute(111, "style", "width:760px;max-height:88vh;overflow:auto");
            // Stops clicks inside the dialog from bubbling to the backdrop, which would close it
            // on any click.
            builder.AddEventStopPropagationAttribute(112, "onclick", true);

            builder.OpenElement(113, "div");
            builder.AddAttribute(114, "class", "modal-hd");
            builder.OpenComponent<GfIcon>(115);
            builder.AddComponentParameter(116, "Name", "plus");
            builder.AddComponentParameter(117, "Size", 13);
            builder.CloseComponent();
            builder.AddMarkupContent(118, "<span class=\"modal-title\">Saga builder</span>\n<div class=\"spacer\"></div>");
            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "saga-seg");
            builder.OpenElement(121, "button");
            // The active segment gets the extra class. The click handler goes through SwitchTab,
            // which can refuse to leave the JSON tab.
            builder.AddAttribute(122, "class", "saga-seg-btn " + (_tab == BuilderTab.Builder ? "active" : ""));
            builder.AddAttribute(123, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab(BuilderTab.Builder)));
            builder.OpenComponent<GfIcon>(124);
            builder.AddComponentParameter(125, "Name", "graph");
            builder.AddComponentParameter(126, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(127, " Builder");
            builder.CloseElement();
            builder.OpenElement(128, "button");
            builder.AddAttribute(129, "class", "saga-seg-btn " + (_tab == BuilderTab.Json ? "active" : ""));
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchTab(BuilderTab.Json)));
            builder.OpenComponent<GfIcon>(131);
            builder.AddComponentParameter(132, "Name", "doc");
            builder.AddComponentParameter(133, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(134, " JSON");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(135, "button");
            builder.AddAttribute(136, "class", "btn btn-sm btn-icon ghost");
            builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseBuilder));
            builder.OpenComponent<GfIcon>(138);
            builder.AddComponentParameter(139, "Name", "x");
            builder.AddComponentParameter(140, "Size", 12);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(141, "div");
            builder.AddAttribute(142, "class", "modal-bd");

            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "class", "saga-field");
            builder.AddMarkupContent(145, "<label>Saga id <span class=\"dim\">(stable key for the saved definition)</span></label>");
            builder.OpenElement(146, "input");
            builder.AddAttribute(147, "class", "input mono");
            builder.AddAttribute(148, "placeholder", "nightly-report");
            builder.AddAttribute(149, "value", BindConverter.FormatValue(_sagaId));
            // Bound on change, so _sagaId updates when the field commits, such as on blur, and not
            // on every keystroke.
            builder.AddAttribute(150, "onchange", EventCallback.Factory.CreateBinder(this, value => _sagaId = value, _sagaId));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(151, "div");
            builder.AddAttribute(152, "class", "saga-field");
            builder.AddMarkupContent(153, "<label>Name</label>");
            builder.OpenElement(154, "input");
            builder.AddAttribute(155, "class", "input");
            builder.AddAttribute(156, "placeholder", "Nightly report");
            builder.AddAttribute(157, "value", BindConverter.FormatValue(_name));
            builder.AddAttribute(158, "onchange", EventCallback.Factory.CreateBinder(this, value => _name = value, _name));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(159, "div");
            builder.AddAttribute(160, "class", "saga-field");
            builder.AddMarkupContent(161, "<label>Description</label>");
            builder.OpenElement(162, "input");
            builder.AddAttribute(163, "class", "input");
            builder.AddAttribute(164, "value", BindConverter.FormatValue(_description));
            builder.AddAttribute(165, "onchange", EventCallback.Factory.CreateBinder(this, value => _description = value, _description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            // The error banner sits above both tabs, so parse errors from SwitchTab stay visible
            // on the JSON tab.
            if (_builderError is not null)
            {
                builder.OpenElement(166, "div");
                builder.AddAttribute(167, "class", "banner danger");
                builder.AddAttribute(168, "style", "margin:8px 0");
                builder.OpenElement(169, "span");
                builder.AddAttribute(170, "class", "icon");
                builder.OpenComponent<GfIcon>(171);
                builder.AddComponentParameter(172, "Name", "alert");
                builder.AddComponentParameter(173, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(174, "div");
                builder.AddContent(175, _builderError);
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_tab == BuilderTab.Builder)
            {
                // The index pairs each step with its position for the 1-based "Step n" label. The
                // first step reads "Step 1".
                foreach (var (step, index) in _steps.Select((s, i) => (s, i)))
                {
                    builder.OpenElement(176, "div");
                    builder.AddAttribute(177, "class", "card saga-step-card");
                    builder.AddAttribute(178, "style", "margin:10px 0");
                    // Keyed by the StepModel reference, so removing a middle step removes only its
                    // card and the others keep their input state.
                    builder.SetKey(step);

                    builder.OpenElement(179, "div");
                    builder.AddAttribute(180, "class", "row");
                    builder.AddAttribute(181, "style", "gap:8px;align-items:center;margin-bottom:8px");
                    builder.OpenElement(182, "span");
                    builder.AddAttribute(183, "class", "uppercase-label");
                    builder.AddContent(184, "Step ");
                    builder.AddContent(185, index + 1);
                    builder.CloseElement();
                    builder.AddMarkupContent(186, "<div class=\"spacer\"></div>");
                    builder.OpenElement(187, "button");
                    builder.AddAttribute(188, "class", "btn btn-icon btn-sm ghost danger");
                    builder.AddAttribute(189, "title", "Remove step");
                    // Removes this exact instance from _steps. The list may become empty, and
                    // RunNowAsync then refuses to run.
                    builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveStep(step)));
                    builder.OpenComponent<GfIcon>(191);
                    builder.AddComponentParameter(192, "Name", "x");
                    builder.AddComponentParameter(193, "Size", 13);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.AddContent(194, PluginStepEditor(step, false));

                    builder.OpenElement(195, "div");
                    builder.AddAttribute(196, "class", "row");
                    builder.AddAttribute(197, "style", "gap:8px;margin-top:6px;align-items:center");
                    builder.OpenElement(198, "label");
                    builder.AddAttribute(199, "class", "chk-row");
                    builder.AddAttribute(200, "style", "display:flex;align-items:center;gap:7px;font-size:12px");
                    builder.OpenElement(201, "input");
                    builder.AddAttribute(202, "type", "checkbox");
                    builder.AddAttribute(203, "checked", step.HasCompensation);
                    // The checkbox reports its state in e.Value as a bool. Any other value is read
                    // as unchecked.
                    builder.AddAttribute(204, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        e => ToggleCompensation(step, e.Value is bool on && on)));
                    builder.CloseElement();
                    builder.AddMarkupContent(205, "<span>Compensation step <span class=\"dim\">(runs on rollback)</span></span>");
                    builder.CloseElement();
                    builder.CloseElement();

                    // The compensation editor appears only while the box is checked. Its fields
                    // live on the same StepModel and keep their values when hidden.
                    if (step.HasCompensation)
                    {
                        builder.OpenElement(206, "div");
                        builder.AddAttribute(207, "style", "margin-left:14px;border-left:2px solid var(--border);padding-left:10px");
                        builder.AddContent(208, PluginStepEditor(step, true));
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }

                builder.OpenElement(209, "button");
                builder.AddAttribute(210, "class", "btn");
                builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddStep));
                builder.OpenComponent<GfIcon>(212);
                builder.AddComponentParameter(213, "Name", "plus");
                builder.AddComponentParameter(214, "Size", 13);
                builder.CloseComponent();
                builder.AddContent(215, " Add step");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(216, "div");
                builder.AddAttribute(217, "class", "card");
                builder.AddAttribute(218, "style", "padding:0;margin-top:8px");
                builder.OpenElement(219, "textarea");
                builder.AddAttribute(220, "class", "input mono");
                builder.AddAttribute(221, "aria-label", "Saga definition JSON");
                builder.AddAttribute(222, "style", "width:100%;min-height:340px;border:0;background:var(--surface);font-size:12px;line-height:1.4;padding:14px;resize:vertical");
                builder.AddAttribute(223, "spellcheck", "false");
                builder.AddAttribute(224, "value", BindConverter.FormatValue(_json));
                // Bound on input rather than change, so _json holds the latest text even if Run or
                // Save is clicked without the textarea losing focus.
                builder.AddAttribute(225, "oninput", EventCallback.Factory.CreateBinder(this, value => _json = value, _json));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(226, "div");
            builder.AddAttribute(227, "class", "modal-ft");
            builder.OpenElement(228, "button");
            builder.AddAttribute(229, "class", "btn");
            builder.AddAttribute(230, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseBuilder));
            builder.AddContent(231, "Close");
            builder.CloseElement();
            builder.AddMarkupContent(232, "<div class=\"spacer\"></div>");
            builder.OpenElement(233, "button");
            builder.AddAttribute(234, "class", "btn");
            builder.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveDefinitionAsync));
            // Disabled while _busy, which Save and Run set for the duration of their service call.
            builder.AddAttribute(236, "disabled", _busy);
            builder.OpenComponent<GfIcon>(237);
            builder.AddComponentParameter(238, "Name", "check");
            builder.AddComponentParameter(239, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(240, " Save definition");
            builder.CloseElement();
            builder.OpenElement(241, "button");
            builder.AddAttribute(242, "class", "btn accent");
            builder.AddAttribute(243, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunNowAsync));
            builder.AddAttribute(244, "disabled", _busy);
            builder.OpenComponent<GfIcon>(245);
            builder.AddComponentParameter(246, "Name", "play");
            builder.AddComponentParameter(247, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(248, " ");
            builder.AddContent(249, _busy ? "Working…" : "Run now");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        // Rendered outside the modal and the error boundary on every pass, so _confirm is captured
        // before any Cancel click.
        builder.OpenComponent<ConfirmDialog>(250);
        builder.AddComponentReferenceCapture(251, value => _confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// For example, id "abc" gives "saga-flow-abc". The host div in RenderSagaList and the id
    /// passed to FlowDiagram.create must both come from here to match.
    /// </summary>
    private static string SagaFlowId(string id) => "saga-flow-" + id;

    private string TabCls(string tab) => _tab_filter == tab ? "tab active" : "tab";

    /// <summary>
    /// Choosing the tab that is already active changes nothing and avoids a needless diagram
    /// rebuild.
    /// </summary>
    private void SetTab(string tab)
    {
        if (_tab_filter == tab) return;
        _tab_filter = tab;
        _flowsDirty = true; // list changes → re-render the diagrams
    }

    /// <summary>
    /// Maps each tab to a set of statuses. Running takes Running and Pending, completed takes
    /// Completed and RolledBack, and failed takes Failed, Cancelled and RollbackFailed. Pausing is
    /// in none of these sets, so a pausing saga appears only under All.
    /// </summary>
    private IEnumerable<UiSagaInstance> VisibleSagas()
    {
        var all = _sagas ?? Array.Empty<UiSagaInstance>();
        return _tab_filter switch
        {
            "running" => all.Where(s => s.Status is UiSagaStatus.Running or UiSagaStatus.Pending),
            "completed" => all.Where(s => s.Status is UiSagaStatus.Completed or UiSagaStatus.RolledBack),
            "failed" => all.Where(s => s.Status is UiSagaStatus.Failed or UiSagaStatus.Cancelled or UiSagaStatus.RollbackFailed),
            _ => all,
        };
    }

    /// <summary>
    /// Loads sequentially, instances first and then definitions. Each loader catches its own
    /// failures, so a failing definitions call does not hide the saga list.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadSagas();
        await LoadDefinitionsAsync();
    }

    /// <summary>
    /// Clears any earlier _error once a reload succeeds, so an old failure message does not
    /// keep hiding the saga list.
    /// </summary>
    private async Task LoadSagas()
    {
        // The skeleton shows only if a render happens while the service call is pending, as on the
        // first load.
        _loading = true;
        try
        {
            _sagas = await SagaService.ListAsync(CancellationToken.None);
            _error = null;
        }
        catch (Exception ex)
        {
            // On failure the previous _sagas stays in place, but the render shows _error instead
            // of the list.
            _error = "Exception: " + ex.Message;
        }
        finally
        {
            _loading = false;
            // Set in finally, so the diagrams are rebuilt after both success and failure, which
            // keeps them in line with whatever the next render shows.
            _flowsDirty = true;
        }
    }

    /// <summary>
    /// On failure the previous _savedDefinitions stays, and the exception text goes to
    /// _definitionMessage.
    /// </summary>
    private async Task LoadDefinitionsAsync()
    {
        try
        {
            _savedDefinitions = await DefinitionService.ListAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _definitionMessage = "Could not load saved definitions: " + ex.Message;
        }
    }

    /// <summary>
    /// Runs after every render but does work only when a reload or tab change has marked the
    /// diagrams dirty.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_flowsDirty) return;
        // The flag is cleared before the awaited JS calls, so a render that happens during them
        // returns early instead of starting the same rebuild again.
        _flowsDirty = false;

        // Destroys every diagram from the last pass first. Each destroy is wrapped on its own, so
        // one failing id does not stop the rest.
        foreach (var id in _renderedFlowIds)
        {
            try { await JS.InvokeVoidAsync("FlowDiagram.destroy", id); } catch { }
        }
        _renderedFlowIds.Clear();

        // Walks the same filtered sequence that RenderSagaList drew, so each create targets a host
        // div from the render that just finished.
        foreach (var s in VisibleSagas())
        {
            // No steps → no diagram host, so nothing to create.
            if (s.Steps.Count == 0) continue;
            var fid = SagaFlowId(s.Id);
            try
            {
                // Builds the entity and relation arrays from the instance's persisted steps and
                // final status. BuildSagaDiagram takes no other input.
                var (entities, relations) = BuildSagaDiagram(s);
                await JS.InvokeVoidAsync("FlowDiagram.create", fid, entities, relations, new { Direction = "LR" });
                // An id is recorded only after create returns, so later destroy calls target only
                // diagrams that were actually created.
                _renderedFlowIds.Add(fid);
            }
            catch { /* ignore diagram errors */ }
        }
    }

    // start → step→step → end, plus a failure tail — reads the persisted step
    // log directly (UiSagaStep carries Label + Status), so it works for any
    // saga instance, not just ones the builder executed.
    private static (object[] Entities, object[] Relations) BuildSagaDiagram(UiSagaInstance saga)
    {
        // Builds a left-to-right chain. Two Completed-status steps in a Completed saga give
        // entities __start__, s0, s1 and __end__, and relations __start__→s0, s0→s1 and
        // s1→__end__, all with the "normal" edge class. Step ids are positional, so they change if
        // the step list changes.
        var entities = new List<object> { new { Id = "__start__", Label = "", Type = "start" } };
        var relations = new List<object>();
        var prev = "__start__";
        var i = 0;
        foreach (var step in saga.Steps)
        {
            var id = "s" + i++;
            entities.Add(new { Id = id, Label = step.Label, Type = "step", Status = StepStatus(step.Status) });
            relations.Add(new { From = prev, To = id, Label = "", EdgeClass = "normal" });
            prev = id;
        }

        (string? nid, string? ntype, string? nlabel, string? nclass) = saga.Status switch
        {
            UiSagaStatus.Completed => ("__end__", "end", "Done", "normal"),
            UiSagaStatus.Failed => ("__failed__", "reject", "Failed", "fail"),
            UiSagaStatus.RollbackFailed => ("__failed__", "reject", "Rollback failed", "fail"),
            UiSagaStatus.RolledBack => ("__comp__", "restart", "Rolled back", "compensate"),
            UiSagaStatus.Cancelled => ("__cancel__", "reject", "Cancelled", "fail"),
            _ => (null, null, null, null), // Running/Pending/Pausing — no terminal node
        };
        // Running, Pending and Pausing sagas end at their last step. Every other listed status
        // appends one terminal node, linked from the last step, or from __start__ when there are
        // no steps, with the chosen edge class.
        if (nid is not null)
        {
            entities.Add(new { Id = nid, Label = nlabel!, Type = ntype! });
            relations.Add(new { From = prev, To = nid, Label = "", EdgeClass = nclass! });
        }

        return (entities.ToArray(), relations.ToArray());
    }

    /// <summary>
    /// Maps step statuses to the lowercase names passed to the diagram. Any status not listed,
    /// including future ones, shows as "pending".
    /// </summary>
    private static string StepStatus(UiSagaStepStatus s) => s switch
    {
        UiSagaStepStatus.Completed => "completed",
        UiSagaStepStatus.Running => "running",
        UiSagaStepStatus.Failed => "failed",
        UiSagaStepStatus.Skipped => "skipped",
        _ => "pending",
    };

    /// <summary>
    /// Destroys the diagrams still drawn when the page goes away. Errors are swallowed per id so
    /// disposal does not throw.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var id in _renderedFlowIds)
        {
            try { await JS.InvokeVoidAsync("FlowDiagram.destroy", id); } catch { }
        }
        _renderedFlowIds.Clear();
    }

    // ---- Builder: actions ------------------------------------------------

    private void OpenBuilder()
    {
        // Resets the working definition to blank with one empty step and opens on the Builder tab.
        // _json is not cleared here, because SwitchTab regenerates it before the JSON tab is
        // shown.
        _sagaId = "";
        _name = "";
        _description = "";
        _steps.Clear();
        _steps.Add(new StepModel());
        _builderError = null;
        _tab = BuilderTab.Builder;
        _builderOpen = true;
    }

    private void CloseBuilder() => _builderOpen = false;

    /// <summary>
    /// Going to JSON serializes the builder model into _json. Going back parses _json into _sagaId,
    /// _name, _description and _steps, replacing the builder's state with what the text says.
    /// </summary>
    private void SwitchTab(BuilderTab tab)
    {
        if (_tab == tab) return;
        if (tab == BuilderTab.Json)
        {
            // Regenerated on every switch to JSON, so edits left in the textarea from an earlier
            // visit are replaced by the current builder model.
            _json = SerializeDefinition();
        }
        else if (!TryParseDefinition(_json, out var jsonError))
        {
            _builderError = "Fix the JSON before returning to the builder: " + jsonError;
            return; // stay on the JSON tab so the user can fix it
        }
        else
        {
            _builderError = null;
        }
        _tab = tab;
    }

    private void AddStep() => _steps.Add(new StepModel());

    private void RemoveStep(StepModel step) => _steps.Remove(step);

    private void ToggleCompensation(StepModel step, bool on) => step.HasCompensation = on;

    /// <summary>
    /// Checks sign-in and a non-empty step list, then sends the steps of whichever tab is active.
    /// On success it closes the popup and reloads the instances. On failure the popup stays open
    /// with the error.
    /// </summary>
    private async Task RunNowAsync()
    {
        if (!EnsureSignedIn()) return;
        // The count is of _steps, the builder's list, and the check applies even on the JSON tab.
        if (_steps.Count == 0) { _builderError = "Add at least one step."; return; }

        _busy = true;
        _builderError = null;
        try
        {
            // On the JSON tab the textarea is the source, through StepsArrayFromJsonText. Invalid
            // JSON there throws and lands in the catch as "Run failed".
            var steps = _tab == BuilderTab.Json ? StepsArrayFromJsonText() : SerializeStepsArray();
            // The instance name falls back from the name to the saga id, and then to "saga". A
            // blank name and a blank id give "saga".
            await SagaService.CreateAsync(
                string.IsNullOrWhiteSpace(_name) ? (_sagaId.Length > 0 ? _sagaId : "saga") : _name,
                _description, steps, Identity.UserId, Identity.TenantId, Identity.Email);
            CloseBuilder();
            await LoadSagas();
        }
        catch (Exception ex)
        {
            _builderError = "Run failed: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Needs sign-in and a non-blank saga id. The key sent to the service is the trimmed Saga id
    /// field, even on the JSON tab, where the text may carry its own sagaId.
    /// </summary>
    private async Task SaveDefinitionAsync()
    {
        if (!EnsureSignedIn()) return;
        if (string.IsNullOrWhiteSpace(_sagaId))
        {
            _builderError = "A saga id is required to save a definition.";
            return;
        }

        _busy = true;
        _builderError = null;
        try
        {
            // The JSON tab's text is sent unchanged. Otherwise SerializeDefinition builds it from
            // the builder model.
            var json = _tab == BuilderTab.Json ? _json : SerializeDefinition();
            await DefinitionService.UpsertAsync(_sagaId.Trim(), json);
            _definitionMessage = "Saved definition '" + _sagaId.Trim() + "'.";
            // The chip list is refreshed before the popup closes, so the new or updated definition
            // appears with the success message.
            await LoadDefinitionsAsync();
            CloseBuilder();
        }
        catch (Exception ex)
        {
            _builderError = "Save failed: " + ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Fetches the stored JSON, resets the popup through OpenBuilder and then parses the JSON into
    /// the builder. Because OpenBuilder clears _sagaId first, a definition with no sagaId property
    /// loads with a blank id.
    /// </summary>
    private async Task LoadDefinitionAsync(string sagaId)
    {
        try
        {
            var json = await DefinitionService.GetJsonAsync(sagaId);
            if (json is null) { _definitionMessage = "Definition '" + sagaId + "' not found."; return; }
            OpenBuilder();
            // If the JSON cannot be mapped, the raw text is shown on the JSON tab instead, so it
            // can still be edited and saved.
            if (!TryParseDefinition(json, out var loadError))
            {
                _json = json;
                _tab = BuilderTab.Json;
                _builderError = "Loaded into the JSON view (could not map to the builder: " + loadError + ").";
            }
        }
        catch (Exception ex)
        {
            _definitionMessage = "Could not load '" + sagaId + "': " + ex.Message;
        }
    }

    /// <summary>
    /// Asks the definition service to create a new instance from a saved definition. The returned
    /// id is reported and the instance list is reloaded.
    /// </summary>
    private async Task RunFromDefinitionAsync(string sagaId)
    {
        try
        {
            var newSagaId = await DefinitionService.InstantiateAsync(sagaId);
            _definitionMessage = $"Created saga instance {newSagaId} from '{sagaId}'.";
            await LoadSagas();
        }
        catch (Exception ex)
        {
            _definitionMessage = "Run from definition failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Requires an authenticated identity with non-empty user and tenant ids. Both callers live in
    /// the modal, so the message goes to the modal's error banner.
    /// </summary>
    private bool EnsureSignedIn()
    {
        if (!Identity.IsAuthenticated || string.IsNullOrEmpty(Identity.UserId) || string.IsNullOrEmpty(Identity.TenantId))
        {
            _builderError = "You must be signed in with a tenant.";
            return false;
        }
        return true;
    }

    // ---- Builder: plugin-step editor -------------------------------------

    /// <summary>The plugin + operation header row and the parameter grid of
    /// one step (or of its compensation step).</summary>
    private RenderFragment PluginStepEditor(StepModel step, bool isCompensation)
    {
        // The fragment reads the step's main or compensation fields by the flag. Its handlers
        // capture the same dictionary it lists, so edits land in the right parameter set.
        return builder =>
        {
            var plugin = isCompensation ? step.CompPlugin : step.Plugin;
            var operation = isCompensation ? step.CompOperation : step.Operation;
            var pars = isCompensation ? step.CompPluginParams : step.PluginParams;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:10px 12px");

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row");
            builder.AddAttribute(5, "style", "gap:10px");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "saga-field flex-1");
            builder.AddMarkupContent(8, "<label>Plugin <span class=\"dim\">(e.g. jira, github, slack)</span></label>");
            builder.OpenElement(9, "input");
            builder.AddAttribute(10, "class", "input mono");
            builder.AddAttribute(11, "value", plugin);
            builder.AddAttribute(12, "placeholder", "jira");
            builder.AddAttribute(13, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => SetPlugin(step, isCompensation, AsStr(e.Value))));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "saga-field flex-1");
            builder.AddMarkupContent(16, "<label>Operation</label>");
            builder.OpenElement(17, "select");
            builder.AddAttribute(18, "class", "input select");
            // The value is the stored operation name. Parsed definitions are limited to
            // PluginOperations by ApplyNode, and unknown names are replaced with "Query".
            builder.AddAttribute(19, "value", operation);
            builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => SetOperation(step, isCompensation, AsStr(e.Value))));
            foreach (var op in PluginOperations)
            {
                builder.OpenElement(21, "option");
                builder.AddAttribute(22, "value", op);
                builder.AddContent(23, op);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "kv-h");
            builder.AddAttribute(26, "style", "margin-top:6px");
            builder.AddMarkupContent(27, "<span>Parameters <span class=\"dim\">(values support <code>{{placeholder}}</code> chaining)</span></span>\n<div class=\"spacer\"></div>");
            builder.OpenElement(28, "button");
            builder.AddAttribute(29, "type", "button");
            builder.AddAttribute(30, "class", "btn btn-sm");
            builder.AddAttribute(31, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => AddPluginParam(pars)));
            builder.OpenComponent<GfIcon>(32);
            builder.AddComponentParameter(33, "Name", "plus");
            builder.AddComponentParameter(34, "Size", 12);
            builder.CloseComponent();
            builder.AddContent(35, " Add");
            builder.CloseElement();
            builder.CloseElement();

            // Iterates a snapshot of the keys, so rename and remove handlers can change the
            // dictionary. Rows are keyed by parameter name, so a rename gives the row a new
            // identity.
            foreach (var key in pars.Keys.ToList())
            {
                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "tr-row");
                builder.SetKey(key);

                builder.OpenElement(38, "input");
                builder.AddAttribute(39, "class", "input mono kv-key");
                builder.AddAttribute(40, "aria-label", "Parameter key");
                builder.AddAttribute(41, "value", key);
                // Renames on commit. The handler captures this row's key as it was when rendered.
                builder.AddAttribute(42, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => RenamePluginParam(pars, key, AsStr(e.Value))));
                builder.AddAttribute(43, "placeholder", "key");
                builder.CloseElement();

                builder.AddMarkupContent(44, "<span class=\"tr-arrow\">=</span>");

                builder.OpenElement(45, "input");
                builder.AddAttribute(46, "class", "input mono kv-val");
                builder.AddAttribute(47, "aria-label", "Parameter value");
                builder.AddAttribute(48, "value", pars.GetValueOrDefault(key));
                builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    e => SetPluginParam(pars, key, AsStr(e.Value))));
                builder.AddAttribute(50, "placeholder", "{{value}}");
                builder.CloseElement();

                builder.OpenElement(51, "button");
                builder.AddAttribute(52, "type", "button");
                builder.AddAttribute(53, "class", "btn btn-icon btn-sm ghost danger");
                builder.AddAttribute(54, "title", "Remove parameter");
                // Removes the pair straight from the captured dictionary. The next render drops
                // the row.
                builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => pars.Remove(key)));
                builder.OpenComponent<GfIcon>(56);
                builder.AddComponentParameter(57, "Name", "x");
                builder.AddComponentParameter(58, "Size", 12);
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    /// <summary>
    /// Writes the plugin name to the compensation field when isComp is set, and to the main field
    /// otherwise. Trimming happens later, in ToBuilderStepCore.
    /// </summary>
    private static void SetPlugin(StepModel step, bool isComp, string value)
    {
        if (isComp) step.CompPlugin = value; else step.Plugin = value;
    }

    /// <summary>
    /// Writes the operation to the compensation or main field by the flag, as SetPlugin does for
    /// the plugin name.
    /// </summary>
    private static void SetOperation(StepModel step, bool isComp, string value)
    {
        if (isComp) step.CompOperation = value; else step.Operation = value;
    }

    /// <summary>
    /// Picks the first free key from "", "key1", "key2" and on. With "" and "key1" taken, the loop
    /// tries "", then "key1", then stops at "key2" and adds it with an empty value.
    /// </summary>
    private static void AddPluginParam(Dictionary<string, string> pars)
    {
        var key = "";
        for (var n = 0; pars.ContainsKey(key); n++) key = "key" + (n + 1);
        pars[key] = "";
    }

    /// <summary>
    /// Moves the value to the new key. A blank new key deletes the pair. A new key that already
    /// exists is overwritten: renaming "a"="1" to an existing "b" leaves only "b"="1".
    /// </summary>
    private static void RenamePluginParam(Dictionary<string, string> pars, string oldKey, string newKey)
    {
        if (string.Equals(oldKey, newKey, StringComparison.Ordinal)) return;
        var value = pars.GetValueOrDefault(oldKey);
        pars.Remove(oldKey);
        if (!string.IsNullOrEmpty(newKey)) pars[newKey] = value;
    }

    /// <summary>
    /// Sets or adds the value under the row's key. The indexer never throws on a missing key.
    /// </summary>
    private static void SetPluginParam(Dictionary<string, string> pars, string key, string value)
        => pars[key] = value;

    /// <summary>
    /// Renders one card per instance in a responsive grid. An empty filtered list shows an empty
    /// state that points to the other tabs instead of the grid.
    /// </summary>
    private RenderFragment RenderSagaList(IEnumerable<UiSagaInstance> sagas)
    {
        return builder =>
        {
            var list = sagas.ToList();
            if (list.Count == 0)
            {
                builder.OpenComponent<GfEmptyState>(0);
                builder.AddComponentParameter(1, "Icon", "saga");
                builder.AddComponentParameter(2, "Message", "No sagas in this view.");
                builder.AddComponentParameter(3, "Hint", "No instances have this status — switch tabs to see the rest.");
                builder.CloseComponent();
                return;
            }

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "style", "display:grid;grid-template-columns:repeat(auto-fill,minmax(360px,1fr));gap:12px");
            foreach (var saga in list)
            {
                builder.OpenElement(6, "div");
                builder.AddAttribute(7, "class", "card");
                builder.AddAttribute(8, "style", "padding:14px;display:flex;flex-direction:column;gap:8px");
                // Keyed by instance id, so cards keep their DOM identity, including the diagram
                // host, when the list is reloaded.
                builder.SetKey(saga.Id);

                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "row");
                builder.OpenElement(11, "span");
                builder.AddAttribute(12, "class", "mono");
                builder.AddAttribute(13, "style", "font-weight:600;font-size:13px");
                builder.AddContent(14, saga.Name);
                builder.CloseElement();
                builder.AddMarkupContent(15, "<div class=\"spacer\"></div>");
                builder.OpenElement(16, "span");
                builder.AddAttribute(17, "class", "chip " + StatusChip(saga.Status));
                builder.AddContent(18, saga.Status);
                builder.CloseElement();
                builder.CloseElement();

                if (!string.IsNullOrEmpty(saga.Description))
                {
                    builder.OpenElement(19, "div");
                    builder.AddAttribute(20, "style", "font-size:12px;color:var(--text-2);line-height:1.5");
                    builder.AddContent(21, saga.Description);
                    builder.CloseElement();
                }

                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "mono");
                builder.AddAttribute(24, "style", "font-size:10.5px;color:var(--text-3)");
                builder.AddContent(25, "id ");
                builder.AddContent(26, saga.Id);
                builder.AddContent(27, " · ");
                builder.AddContent(28, saga.Steps.Count);
                builder.AddContent(29, " step");
                builder.AddContent(30, saga.Steps.Count == 1 ? "" : "s");
                builder.AddContent(31, " · created ");
                // "g" is the general short date and time pattern of the current culture.
                builder.AddContent(32, saga.CreatedAt.ToString("g"));
                builder.CloseElement();

                // The diagram host is emitted only for sagas with steps, matching the skip in
                // OnAfterRenderAsync.
                if (saga.Steps.Any())
                {
                    builder.OpenElement(33, "div");
                    builder.AddAttribute(34, "id", SagaFlowId(saga.Id));
                    builder.AddAttribute(35, "class", "saga-flow");
                    builder.CloseElement();
                }

                builder.OpenElement(36, "div");
                builder.AddAttribute(37, "class", "mc-agent-bar");
                builder.OpenElement(38, "div");
                builder.AddAttribute(39, "class", "mc-agent-bar-fill");
                // Formatted with the invariant culture so the CSS width always uses a "." decimal
                // point. One of three steps gives 33.333333333333336%.
                builder.AddAttribute(40, "style", "width:" + GetProgress(saga).ToString(CultureInfo.InvariantCulture) + "%");
                builder.CloseElement();
                builder.CloseElement();

                // Pending instances offer Execute and Cancel, and Running ones offer only Cancel.
                // Every other status gets no actions.
                if (saga.Status == UiSagaStatus.Pending)
                {
                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "row");
                    builder.AddAttribute(43, "style", "gap:6px");
                    builder.OpenElement(44, "button");
                    builder.AddAttribute(45, "class", "btn btn-sm accent");
                    builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ExecuteSaga(saga.Id)));
                    builder.OpenComponent<GfIcon>(47);
                    builder.AddComponentParameter(48, "Name", "play");
                    builder.AddComponentParameter(49, "Size", 11);
                    builder.CloseComponent();
                    builder.AddContent(50, " Execute");
                    builder.CloseElement();
                    builder.OpenElement(51, "button");
                    builder.AddAttribute(52, "class", "btn btn-sm");
                    builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmCancel(saga)));
                    builder.OpenComponent<GfIcon>(54);
                    builder.AddComponentParameter(55, "Name", "x");
                    builder.AddComponentParameter(56, "Size", 11);
                    builder.CloseComponent();
                    builder.AddContent(57, " Cancel");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (saga.Status == UiSagaStatus.Running)
                {
                    builder.OpenElement(58, "div");
                    builder.AddAttribute(59, "class", "row");
                    builder.AddAttribute(60, "style", "gap:6px");
                    builder.OpenElement(61, "button");
                    builder.AddAttribute(62, "class", "btn btn-sm");
                    builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmCancel(saga)));
                    builder.OpenComponent<GfIcon>(64);
                    builder.AddComponentParameter(65, "Name", "x");
                    builder.AddComponentParameter(66, "Size", 11);
                    builder.CloseComponent();
                    builder.AddContent(67, " Cancel");
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
            builder.CloseElement();
        };
    }

    /// <summary>
    /// Starts a saga and reloads the list. A failure sets _error, which replaces the whole list
    /// until a later successful load clears it.
    /// </summary>
    private async Task ExecuteSaga(string sagaId)
    {
        try
        {
            await SagaService.ExecuteAsync(sagaId);
            await LoadSagas();
        }
        catch (Exception ex)
        {
            _error = "Failed to execute saga: " + ex.Message;
        }
    }

    /// <summary>
    /// Shows the confirm dialog with the saga's name. The callback cancels and then re-renders this
    /// page, because it runs from the dialog rather than from one of this page's own event
    /// handlers.
    /// </summary>
    private void ConfirmCancel(UiSagaInstance saga)
    {
        _confirm.Show(
            "Cancel saga '" + saga.Name + "'",
            "The saga stops permanently and cannot be resumed. Every step that already completed is COMPENSATED in reverse — its authored rollback runs now.",
            "Cancel saga",
            async (_) =>
            {
                await CancelSaga(saga.Id);
                StateHasChanged();
            },
            false);
    }

    /// <summary>
    /// Cancels through the service and reloads. Failures go to _error in the same way as
    /// ExecuteSaga.
    /// </summary>
    private async Task CancelSaga(string sagaId)
    {
        try
        {
            await SagaService.CancelAsync(sagaId);
            await LoadSagas();
        }
        catch (Exception ex)
        {
            _error = "Failed to cancel saga: " + ex.Message;
        }
    }

    /// <summary>
    /// Maps each status to a chip colour class. Running, Cancelled and Pausing share "warn", and
    /// any unlisted status gets no extra class.
    /// </summary>
    private static string StatusChip(UiSagaStatus status) => status switch
    {
        UiSagaStatus.Running => "warn",
        UiSagaStatus.Pending => "info",
        UiSagaStatus.Completed or UiSagaStatus.RolledBack => "success",
        UiSagaStatus.Failed or UiSagaStatus.RollbackFailed => "danger",
        UiSagaStatus.Cancelled or UiSagaStatus.Pausing => "warn",
        _ => "",
    };

    /// <summary>
    /// Percentage of steps whose status is Completed. No steps gives 0, which avoids dividing by
    /// zero, and two of four gives 50.
    /// </summary>
    private static double GetProgress(UiSagaInstance saga)
    {
        var total = saga.Steps.Count;
        if (total == 0) return 0;
        return saga.Steps.Count(s => s.Status == UiSagaStepStatus.Completed) / (double)total * 100;
    }

    // ---- Builder: definition serialization (builder model + JSON tab) ---

    /// <summary>The definition's steps as a JSON array string.</summary>
    private string SerializeStepsArray() => StepsArrayNode().ToJsonString();

    /// <summary>The JSON tab's steps array, so the Run path uses what the
    /// author sees in the textarea rather than the builder's step list.</summary>
    private string StepsArrayFromJsonText()
    {
        // A root that is not an object, such as a bare array, or a missing or non-array "steps"
        // gives "[]". Text that is not valid JSON throws to the caller.
        var root = JsonNode.Parse(_json) as JsonObject;
        return root?["steps"] is JsonArray arr ? arr.ToJsonString() : "[]";
    }

    /// <summary>
    /// Each StepModel goes through ToBuilderStep, and the shared SagaStepJsonBuilder produces the
    /// JSON array. The Run path and SerializeDefinition both use this.
    /// </summary>
    private JsonArray StepsArrayNode()
        => ValraVan.UI.Abstractions.Models.SagaStepJsonBuilder.BuildStepsArray(_steps.Select(ToBuilderStep));

    /// <summary>View model → shared-builder input.</summary>
    private static ValraVan.UI.Abstractions.Models.SagaStepJsonBuilder.StepInput ToBuilderStep(StepModel step)
    {
        // The compensation is attached only while the box is checked. Hidden compensation fields
        // are left out of the output.
        var input = ToBuilderStepCore(step.Plugin, step.Operation, step.PluginParams);
        if (step.HasCompensation)
            input.Compensation = ToBuilderStepCore(step.CompPlugin, step.CompOperation, step.CompPluginParams);
        return input;
    }

    /// <summary>
    /// Only the plugin name is trimmed. The operation is passed as is, and so is the parameter
    /// dictionary, which is not copied.
    /// </summary>
    private static ValraVan.UI.Abstractions.Models.SagaStepJsonBuilder.StepInput ToBuilderStepCore(
        string plugin, string operation, Dictionary<string, string> pluginParams)
        => new()
        {
            Plugin = plugin.Trim(),
            Operation = operation,
            Params = pluginParams,
        };

    /// <summary>
    /// Builds the document shown on the JSON tab and saved by default. The version is always 1, a
    /// blank name falls back to the trimmed id, and description is written only when non-blank.
    /// </summary>
    private string SerializeDefinition()
    {
        var root = new JsonObject
        {
            ["sagaId"] = _sagaId.Trim(),
            ["version"] = 1,
            ["name"] = string.IsNullOrWhiteSpace(_name) ? _sagaId.Trim() : _name,
            ["steps"] = StepsArrayNode(),
        };
        if (!string.IsNullOrWhiteSpace(_description))
            root["description"] = _description;
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Returns false with the parser's message if the text is not JSON, or with "root is not a JSON
    /// object" for any other root. In both cases nothing on the page changes. On success it
    /// overwrites the working definition in place.
    /// </summary>
    private bool TryParseDefinition(string json, out string? error)
    {
        error = null;
        try
        {
            var root = JsonNode.Parse(json) as JsonObject;
            if (root is null) { error = "root is not a JSON object"; return false; }

            // A missing sagaId keeps the current id, while a missing name or description resets
            // that field to empty.
            _sagaId = ReadStr(root["sagaId"]) ?? _sagaId;
            _name = ReadStr(root["name"]) ?? "";
            _description = ReadStr(root["description"]) ?? "";

            _steps.Clear();
            if (root["steps"] is JsonArray steps)
            {
                foreach (var node in steps)
                {
                    // Array entries that are not objects are skipped.
                    if (node is JsonObject so) _steps.Add(StepFromNode(so));
                }
            }
            // Always leaves at least one step, so an empty "steps" array still opens with a blank
            // step card.
            if (_steps.Count == 0) _steps.Add(new StepModel());
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A "compensationStep" object turns on compensation and fills its fields. Without one, the
    /// step keeps the empty defaults with the checkbox cleared.
    /// </summary>
    private static StepModel StepFromNode(JsonObject so)
    {
        var step = new StepModel();
        ApplyNode(so, p => step.Plugin = p, op => step.Operation = op, ps => step.PluginParams = ps);
        if (so["compensationStep"] is JsonObject comp)
        {
            step.HasCompensation = true;
            ApplyNode(comp, p => step.CompPlugin = p, op => step.CompOperation = op, ps => step.CompPluginParams = ps);
        }
        return step;
    }

    /// <summary>
    /// Fills either the main or the compensation fields through the setters. The operation is
    /// accepted when it matches a listed name, ignoring case, and kept as written. "Delete" passes,
    /// while "Remove" or a missing value becomes "Query".
    /// </summary>
    private static void ApplyNode(JsonObject so, Action<string> setPlugin, Action<string> setOperation,
        Action<Dictionary<string, string>> setPluginParams)
    {
        setPlugin(ReadStr(so["plugin"]) ?? "");
        var op = ReadStr(so["operation"]) ?? "Query";
        setOperation(PluginOperations.Contains(op, StringComparer.OrdinalIgnoreCase) ? op : "Query");
        setPluginParams(ParamsFromNode(so));
    }

    /// <summary>
    /// Copies "parameters" into a new ordinal dictionary. A missing or non-object value gives an
    /// empty set, and non-string values become their JSON text, so 5 becomes "5".
    /// </summary>
    private static Dictionary<string, string> ParamsFromNode(JsonObject so)
    {
        var ps = new Dictionary<string, string>(StringComparer.Ordinal);
        if (so["parameters"] is JsonObject _params)
            foreach (var kv in _params)
                ps[kv.Key] = ReadStr(kv.Value);
        return ps;
    }

    /// <summary>
    /// A JSON string returns its raw value. Any other node returns its JSON text with surrounding
    /// quotes trimmed: 42 gives "42" and true gives "true". A JSON null or a missing property
    /// returns null, so callers apply their own fallback.
    /// </summary>
    private static string? ReadStr(JsonNode? n)
    {
        if (n is null) return null;
        try
        {
            return n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString().Trim('"');
        }
        catch
        {
            return n.ToString();
        }
    }

    /// <summary>
    /// Turns a change event's value into text. A null value gives "", so the setters never store
    /// null.
    /// </summary>
    private static string AsStr(object? v) => v?.ToString() ?? "";
}
