/*
 * Renders an admin page for the validation rules of one plugin at a time. It lets an admin list,
 * dry-run, promote and retire rules, and draft and publish new ones. OnInitializedAsync loads the
 * contributing plugins and selects the first, then ReloadAsync fetches that plugin's rules,
 * targets and context variables; every later service call is keyed by the selected plugin. The
 * builder fields collect draft input that BuildDraft turns into one draft, shared by publishing
 * and the draft dry-run. The _busy flag disables action buttons while a call runs, and the confirm
 * dialog captured during rendering runs the promote and retire callbacks.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using ValraVan.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Multiple Authorize attributes must all pass, so the user must be signed in and also hold one of
/// the comma-separated roles listed on the next attribute.
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/validation")]
public class ValidationRules : ComponentBase
{
    /// <summary>
    /// Used only to report the outcome of publish, promote and retire as timed toasts.
    /// </summary>
    [Inject] private GfToastService Toasts { get; set; } = default!;
    /// <summary>
    /// Supplies every read and write this page makes; all calls except DryRunAsync by code take the
    /// selected plugin.
    /// </summary>
    [Inject] private IUiValidationRulesService Rules { get; set; } = default!;

    /// <summary>
    /// An empty list switches the whole page to a single empty state, hiding the selector, builder,
    /// table and dry-run panel.
    /// </summary>
    private IReadOnlyList<string> _plugins = Array.Empty<string>();
    /// <summary>
    /// Holds the selected plugin; it stays empty when no plugin exists, and then ReloadAsync is
    /// never called.
    /// </summary>
    private string _plugin = "";
    /// <summary>
    /// Rules, targets and context variables are replaced together by each reload.
    /// </summary>
    private IReadOnlyList<UiValidationRuleRow> _rules = Array.Empty<UiValidationRuleRow>();
    private IReadOnlyList<UiValidationTarget> _targets = Array.Empty<UiValidationTarget>();
    private IReadOnlyList<UiValidationContextVar> _vars = Array.Empty<UiValidationContextVar>();
    /// <summary>
    /// True while a service call is awaited; buttons bound to it render disabled, and each method
    /// resets it in a finally block so a thrown call cannot leave it set.
    /// </summary>
    private bool _busy;
    private bool _showBuilder;
    /// <summary>
    /// A null value hides the dry-run panel; reloading or pressing its close button sets it back to
    /// null.
    /// </summary>
    private UiRuleDryRunResult? _dryRun;
    /// <summary>
    /// Label shown in the dry-run header: a published rule code, the draft's code, or "(draft)"
    /// when the draft has no code yet.
    /// </summary>
    private string _dryRunCode = "";
    /// <summary>
    /// Assigned by the component reference capture at the end of BuildRenderTree, so it is only
    /// usable from handlers that run after the first render.
    /// </summary>
    private ConfirmDialog _confirm = default!;

    // builder
    private string _bCode = "", _bTarget = "", _bKind = "Required",
        _bCondition = "", _bSeverity = "Warn", _bRegex = "", _bMin = "", _bMax = "",
        _bScheme = "gs1-mod10", _bMsgEn = "", _bMsgSr = "";
    /// <summary>
    /// Both enforcement points start checked; BuildDraft maps them to "Editor" and "Gate", and
    /// PublishAsync refuses a draft with neither.
    /// </summary>
    private bool _bEnfEditor = true, _bEnfGate = true;
    /// <summary>
    /// Holds either the local enforcement message or the findings returned by a failed publish; a
    /// non-empty list shows a banner inside the builder.
    /// </summary>
    private IReadOnlyList<string> _bFindings = Array.Empty<string>();
    /// <summary>
    /// Set by every bound builder input and cleared only by a successful publish or by Cancel;
    /// hiding the builder with the toggle button keeps it.
    /// </summary>
    private bool _bDirty;
    private void MarkBuilderDirty() { _bDirty = true; }

    /// <summary>
    /// Sequence numbers are fixed per source position, so loop iterations reuse the same numbers;
    /// helper methods wrap their output in regions so their own numbering can restart at zero.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(t => t.AddContent(0, "Validation Rules")));
        __builder.CloseComponent();

        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "page");
        __builder.OpenComponent<PageBar>(4);
        __builder.AddComponentParameter(5, "Title", "Validation Rules");
        __builder.AddComponentParameter(6, "Crumb", "Administration");
        __builder.AddComponentParameter(7, "CrumbHref", "/admin");
        __builder.AddComponentParameter(8, "Search", false);
        __builder.CloseComponent();

        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "page-body");

        __builder.OpenElement(11, "div");
        __builder.AddAttribute(12, "class", "banner");
        __builder.AddAttribute(13, "style", "margin-bottom:14px;font-size:12px");
        __builder.OpenElement(14, "span");
        __builder.AddAttribute(15, "class", "icon");
        Icon(__builder, 16, "shield", 13);
        __builder.CloseElement();
        __builder.AddMarkupContent(17, "<div>Governed, versioned validation rules. Rules enter at <strong>warn</strong> (surfaced, never blocking), "
            + "you <strong>dry-run</strong> the impact, and an admin <strong>promotes</strong> to block — only then does "
            + "the lifecycle gate refuse transitions. Nothing is deleted; retire appends an auditable tombstone.</div>");
        __builder.CloseElement();

        // Without plugins there is nothing to key the rules service by, so only the empty state is
        // shown.
        if (_plugins.Count == 0)
        {
            __builder.OpenComponent<GfEmptyState>(18);
            __builder.AddComponentParameter(19, "Show", true);
            __builder.AddComponentParameter(20, "Icon", "shield");
            __builder.AddComponentParameter(21, "Message", "No plugin contributes validation targets yet.");
            __builder.CloseComponent();
        }
        else
        {
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "row");
            __builder.AddAttribute(24, "style", "gap:8px;margin-bottom:12px;flex-wrap:wrap");
            __builder.AddMarkupContent(25, "<span class=\"uppercase-label\">Plugin</span>");
            __builder.OpenElement(26, "select");
            __builder.AddAttribute(27, "class", "input w-180");
            __builder.AddAttribute(28, "value", _plugin);
            // The binder writes the chosen plugin and returns the reload task, so the event
            // callback awaits all three fetches before re-rendering with the new plugin's data.
            __builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => { _plugin = v ?? ""; return ReloadAsync(); }, _plugin));
            // Declares that the browser updates "value" itself, so the renderer keeps its copy in
            // sync and later diffs compare against the real value.
            __builder.SetUpdatesAttributeName("value");
            foreach (var p in _plugins)
            {
                __builder.OpenElement(30, "option");
                __builder.AddAttribute(31, "value", p);
                __builder.AddContent(32, p);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(33, "<div class=\"spacer\"></div>");
            __builder.OpenElement(34, "button");
            __builder.AddAttribute(35, "class", "btn accent btn-sm");
            // Only flips visibility; the builder fields keep their values while hidden, and
            // reopening shows them again.
            __builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showBuilder = !_showBuilder; }));
            Icon(__builder, 37, "plus", 12);
            __builder.AddContent(38, " New rule");
            __builder.CloseElement();
            __builder.CloseElement();

            // Builder returns a fragment that is evaluated here, so its content is rebuilt on
            // every render of the page.
            if (_showBuilder)
                __builder.AddContent(39, Builder());

            if (_rules.Count == 0)
            {
                __builder.OpenComponent<GfEmptyState>(40);
                __builder.AddComponentParameter(41, "Show", true);
                __builder.AddComponentParameter(42, "Icon", "shield");
                __builder.AddComponentParameter(43, "Message", "No rules for this plugin yet.");
                __builder.AddComponentParameter(44, "Hint", "Create one — it starts at warn severity and blocks nothing until promoted.");
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenElement(45, "div");
                __builder.AddAttribute(46, "class", "card");
                __builder.AddAttribute(47, "style", "overflow:auto");
                __builder.OpenElement(48, "table");
                __builder.AddAttribute(49, "class", "table");
                __builder.AddMarkupContent(50, "<thead><tr><th>Code</th><th>v</th><th>Target</th><th>Kind</th><th>Severity</th><th>Condition</th><th></th></tr></thead>");
                __builder.OpenElement(51, "tbody");
                // Each iteration gets a fresh loop variable, so the button lambdas below capture
                // their own rule's code rather than the last one.
                foreach (var rule in _rules)
                {
                    __builder.OpenElement(52, "tr");

                    __builder.OpenElement(53, "td");
                    __builder.AddAttribute(54, "class", "mono");
                    __builder.AddAttribute(55, "style", "font-weight:500");
                    __builder.AddContent(56, rule.Code);
                    __builder.CloseElement();

                    __builder.OpenElement(57, "td");
                    __builder.AddAttribute(58, "class", "mono muted");
                    __builder.AddContent(59, rule.Version);
                    __builder.CloseElement();

                    __builder.OpenElement(60, "td");
                    __builder.AddAttribute(61, "class", "mono fs-11");
                    __builder.AddContent(62, rule.TargetCode);
                    __builder.CloseElement();

                    __builder.OpenElement(63, "td");
                    __builder.AddContent(64, rule.Kind);
                    __builder.CloseElement();

                    __builder.OpenElement(65, "td");
                    __builder.OpenElement(66, "span");
                    // Only the exact string "Block" gets the danger chip; any other severity,
                    // including unexpected values, is styled as warn.
                    __builder.AddAttribute(67, "class", "chip " + (rule.Severity == "Block" ? "danger" : "warn"));
                    __builder.AddContent(68, rule.Severity.ToLowerInvariant());
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.OpenElement(69, "td");
                    __builder.AddAttribute(70, "class", "mono dim");
                    __builder.AddAttribute(71, "style", "font-size:11px;max-width:280px");
                    // The full condition goes in the tooltip because the cell text is truncated; a
                    // null condition shows "always".
                    __builder.AddAttribute(72, "title", rule.Condition);
                    __builder.OpenElement(73, "div");
                    __builder.AddAttribute(74, "class", "truncate");
                    __builder.AddContent(75, rule.Condition ?? "always");
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.OpenElement(76, "td");
                    __builder.AddAttribute(77, "class", "ta-r");
                    __builder.AddAttribute(78, "style", "white-space:nowrap");
                    __builder.OpenElement(79, "button");
                    __builder.AddAttribute(80, "class", "btn btn-sm ghost");
                    __builder.AddAttribute(81, "disabled", _busy);
                    __builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DryRunPublishedAsync(rule.Code)));
                    __builder.AddContent(83, "Dry-run");
                    __builder.CloseElement();
                    // Promote is offered only to rules at exactly "Warn", so a rule already at
                    // "Block" shows just Dry-run and Retire.
                    if (rule.Severity == "Warn")
                    {
                        __builder.OpenElement(84, "button");
                        __builder.AddAttribute(85, "class", "btn btn-sm");
                        __builder.AddAttribute(86, "disabled", _busy);
                        __builder.AddAttribute(87, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ConfirmPromote(rule.Code); }));
                        __builder.AddContent(88, "Promote");
                        __builder.CloseElement();
                    }
                    __builder.OpenElement(89, "button");
                    __builder.AddAttribute(90, "class", "btn btn-sm danger ghost");
                    __builder.AddAttribute(91, "disabled", _busy);
                    __builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ConfirmRetire(rule.Code); }));
                    __builder.AddContent(93, "Retire");
                    __builder.CloseElement();
                    __builder.CloseElement();

                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }

            // Binds the non-null result to a local so the branches below read one snapshot of the
            // dry-run.
            if (_dryRun is { } dry)
            {
                __builder.OpenElement(94, "div");
                __builder.AddAttribute(95, "class", "card");
                __builder.AddAttribute(96, "style", "margin-top:12px;padding:12px 14px");
                __builder.OpenElement(97, "div");
                __builder.AddAttribute(98, "class", "row");
                __builder.AddAttribute(99, "style", "gap:10px;margin-bottom:6px");
                __builder.OpenElement(100, "span");
                __builder.AddAttribute(101, "class", "uppercase-label");
                __builder.AddContent(102, "Dry-run — ");
                __builder.AddContent(103, _dryRunCode);
                __builder.CloseElement();
                __builder.AddMarkupContent(104, "<div class=\"spacer\"></div>");
                __builder.OpenElement(105, "button");
                __builder.AddAttribute(106, "class", "btn btn-sm btn-icon ghost");
                __builder.AddAttribute(107, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _dryRun = null; }));
                Icon(__builder, 108, "x", 11);
                __builder.CloseElement();
                __builder.CloseElement();

                // A failed dry-run shows its findings joined with " · " instead of counts.
                if (!dry.Ok)
                {
                    __builder.OpenElement(109, "div");
                    __builder.AddAttribute(110, "class", "banner danger fs-12");
                    __builder.AddContent(111, string.Join(" · ", dry.Findings));
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(112, "div");
                    __builder.AddAttribute(113, "class", "row");
                    __builder.AddAttribute(114, "style", "gap:18px");
                    Stat(__builder, 115, dry.Swept, "swept");
                    Stat(__builder, 116, dry.Applicable, "applicable");
                    // The "would fail" figure is colored danger when at least one item violates
                    // the rule, otherwise success; for example 0 violations out of 120 applicable
                    // shows green.
                    Stat(__builder, 117, dry.Violated, "would fail",
                        "color:" + (dry.Violated > 0 ? "var(--danger-text)" : "var(--success-text)"));
                    __builder.CloseElement();
                    // The samples heading is emitted only when there is at least one sample line.
                    if (dry.Samples.Count > 0)
                    {
                        __builder.AddMarkupContent(118, "<div class=\"uppercase-label\" style=\"margin-top:10px\">Samples</div>");
                        foreach (var sample in dry.Samples)
                        {
                            __builder.OpenElement(119, "div");
                            __builder.AddAttribute(120, "class", "mono");
                            __builder.AddAttribute(121, "style", "font-size:11px;color:var(--text-2);padding:2px 0");
                            __builder.AddContent(122, sample);
                            __builder.CloseElement();
                        }
                    }
                }
                __builder.CloseElement();
            }
        }

        __builder.CloseElement();
        __builder.CloseElement();

        // Rendered outside the page body so it exists even on the empty-plugin path; the captured
        // reference is what ConfirmPromote and ConfirmRetire call.
        __builder.OpenComponent<ConfirmDialog>(123);
        __builder.AddComponentReferenceCapture(124, c => _confirm = (ConfirmDialog)c);
        __builder.CloseComponent();

        __builder.OpenComponent<GfDirtyGuard>(125);
        // Guards navigation only while the builder is visible and has been edited, so hidden or
        // untouched drafts never block leaving the page.
        __builder.AddComponentParameter(126, "Dirty", _showBuilder && _bDirty);
        __builder.AddComponentParameter(127, "Message", "The rule builder has unsaved input — publish or cancel it before leaving.");
        __builder.CloseComponent();
    }

    /// <summary>
    /// Picks the first plugin returned as the initial selection; the select shows the same value
    /// because it binds to _plugin.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _plugins = await Rules.ContributingPluginsAsync();
        if (_plugins.Count > 0)
        {
            _plugin = _plugins[0];
            await ReloadAsync();
        }
    }

    /// <summary>
    /// The three fetches run one after another against the same _plugin value.
    /// </summary>
    private async Task ReloadAsync()
    {
        _rules = await Rules.ListAsync(_plugin);
        _targets = await Rules.TargetsAsync(_plugin);
        _vars = await Rules.ContextVariablesAsync(_plugin);
        // The target is defaulted only when empty, so switching plugins keeps the previous target
        // code; if the new plugin has no such target, BuildDraft finds none and falls back to
        // "Attribute".
        if (_bTarget == "" && _targets.Count > 0) _bTarget = _targets[0].Code;
        // Drops any dry-run result, since it may belong to the previous plugin or to rules that
        // have just changed.
        _dryRun = null;
    }

    /// <summary>
    /// Only arguments relevant to the chosen kind are sent, so values typed for another kind stay
    /// in the fields but are left out. For example, Range with min "0" and an empty max yields
    /// {"min":"0"}, and Checksum always sends its scheme.
    /// </summary>
    private UiValidationRuleDraft BuildDraft()
    {
        // Looks up the selected target to copy its kind into the draft; a missing match is handled
        // by the fallback in the constructor call.
        var target = _targets.FirstOrDefault(t => t.Code == _bTarget);
        var args = new Dictionary<string, string>();
        if (_bKind == "Pattern" && _bRegex.Length > 0) args["regex"] = _bRegex;
        if (_bKind == "Range")
        {
            if (_bMin.Length > 0) args["min"] = _bMin;
            if (_bMax.Length > 0) args["max"] = _bMax;
        }
        if (_bKind == "Checksum") args["scheme"] = _bScheme;

        // Message keys are culture names, and each one is included only when its text is
        // non-empty.
        var msg = new Dictionary<string, string>();
        if (_bMsgEn.Length > 0) msg["en"] = _bMsgEn;
        if (_bMsgSr.Length > 0) msg["sr-Latn"] = _bMsgSr;

        var enf = new List<string>();
        if (_bEnfEditor) enf.Add("Editor");
        if (_bEnfGate) enf.Add("Gate");

        // An empty condition is sent as null, which the table later shows as "always".
        return new UiValidationRuleDraft(_bCode, _plugin, target?.Kind ?? "Attribute",
            _bTarget, _bKind, args,
            _bCondition.Length > 0 ? _bCondition : null,
            _bSeverity, msg, enf);
    }

    private async Task PublishAsync()
    {
        // Refuse rather than silently persist an "unspecified" (= everywhere) rule.
        if (!_bEnfEditor && !_bEnfGate)
        {
            // Replaces any earlier findings so the builder banner shows this single explanation,
            // and no service call is made.
            _bFindings = new[]
            {
                "Choose at least one enforcement point. A rule saved with none is stored as "
                + "\"unspecified\", which both the editor and the lifecycle gate read as "
                + "\"everywhere\" — the opposite of enforcing nowhere. To stop a rule applying, retire it."
            };
            return;
        }

        _busy = true;
        // Clears stale findings before the call so the banner reflects only this attempt's
        // outcome.
        _bFindings = Array.Empty<string>();
        try
        {
            // The result's Published flag decides between a success toast and showing the returned
            // findings in the builder.
            var r = await Rules.PublishAsync(BuildDraft());
            if (r.Published)
            {
                Toasts.Add($"Rule '{_bCode}' published as v{r.Version} ({_bSeverity.ToLowerInvariant()}).", "success", 4500);
                // Only the code and condition are cleared; target, kind, severity, arguments,
                // messages and enforcement keep their values for the next rule.
                _showBuilder = false; _bCode = ""; _bCondition = "";
                _bFindings = Array.Empty<string>();
                _bDirty = false;
                // Reloading also clears any open dry-run, so the new rule appears in the table
                // without a stale result beside it.
                await ReloadAsync();
            }
            else _bFindings = r.Findings;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Shares the page's dry-run panel with published dry-runs, so the result appears below the
    /// table rather than inside the builder.
    /// </summary>
    private async Task DryRunDraftAsync()
    {
        _busy = true;
        try
        {
            _dryRunCode = _bCode.Length > 0 ? _bCode : "(draft)";
            // Passes the draft as a named argument, whereas DryRunPublishedAsync passes a rule
            // code to the same service method.
            _dryRun = await Rules.DryRunAsync(draft: BuildDraft());
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Runs the stored rule by code only; the plugin selection is not passed.
    /// </summary>
    private async Task DryRunPublishedAsync(string code)
    {
        _busy = true;
        try
        {
            _dryRunCode = code;
            _dryRun = await Rules.DryRunAsync(code);
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// Opens the confirm dialog with a callback that runs only on confirmation. The service result
    /// reuses its Published flag and Version to report success, and otherwise joins its findings
    /// with "; " into a warning toast.
    /// </summary>
    private void ConfirmPromote(string code) =>
        _confirm.Show($"Promote '{code}' to block",
            "Block-severity rules refuse lifecycle transitions at the gate. Take this decision with a dry-run number in hand.",
            "Promote", async _ =>
        {
            // Reads _plugin when the callback runs, so it uses whatever plugin is selected at
            // confirmation time.
            var r = await Rules.PromoteAsync(_plugin, code);
            Toasts.Add(r.Published ? $"'{code}' now blocks (v{r.Version})." : string.Join("; ", r.Findings),
                r.Published ? "success" : "warning", 4500);
            await ReloadAsync();
            // The callback is handed to the dialog rather than bound to this component's own
            // event, so the page asks for a re-render itself after reloading.
            StateHasChanged();
        });

    /// <summary>
    /// Follows the same confirm, service call, toast, reload and re-render sequence as
    /// ConfirmPromote, but calls RetireAsync.
    /// </summary>
    private void ConfirmRetire(string code) =>
        _confirm.Show($"Retire '{code}'",
            "The rule stops evaluating everywhere. Its version history stays auditable; this is a tombstone, not a delete.",
            "Retire", async _ =>
        {
            var r = await Rules.RetireAsync(_plugin, code);
            Toasts.Add(r.Published ? $"'{code}' retired." : string.Join("; ", r.Findings),
                r.Published ? "success" : "warning", 4500);
            await ReloadAsync();
            StateHasChanged();
        });

    /// <summary>
    /// The fragment's own builder restarts sequence numbers at zero, independent of the page's
    /// numbering.
    /// </summary>
    private RenderFragment Builder() => __builder =>
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "card");
        __builder.AddAttribute(2, "style", "margin-bottom:14px;padding:14px 16px");
        __builder.AddMarkupContent(3, "<div class=\"uppercase-label mb-10\">New rule — enters at chosen severity; warn is the safe default</div>");

        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "row");
        __builder.AddAttribute(6, "style", "gap:10px;flex-wrap:wrap;margin-bottom:8px");
        // The placeholder only shows example input; the bound value comes from _bCode.
        Field(__builder, 7, "Code", "70px",
            b => BoundText(b, 0, "input", "width:220px", "poreska-stopa-required", _bCode, v => _bCode = v));
        Field(__builder, 8, "Target", "60px",
            b => BoundSelect(b, 0, "input", "width:260px", _bTarget, v => _bTarget = v, o =>
            {
                foreach (var t in _targets)
                    Option(o, 0, $"{t.DisplayName} ({t.Code})", t.Code);
            }));
        Field(__builder, 9, "Kind", "50px",
            b => BoundSelect(b, 0, "input w-130", null, _bKind, v => _bKind = v, o =>
            {
                // Options without an explicit value submit their visible text, so these kind names
                // are the exact strings BuildDraft compares against.
                Option(o, 0, "Required");
                Option(o, 1, "Pattern");
                Option(o, 2, "Range");
                Option(o, 3, "Checksum");
                Option(o, 4, "CrossField");
            }));
        Field(__builder, 10, "Severity", "70px",
            b => BoundSelect(b, 0, "input w-110", null, _bSeverity, v => _bSeverity = v, o =>
            {
                Option(o, 0, "Warn");
                Option(o, 1, "Block");
            }));
        __builder.CloseElement();

        // Only the input for the current kind is rendered, but hidden inputs keep their field
        // values.
        if (_bKind == "Pattern")
        {
            Field(__builder, 11, "Regex", "70px",
                b => BoundText(b, 0, "input mono", "width:420px", @"^[A-Z]{2}\d+$", _bRegex, v => _bRegex = v));
        }
        if (_bKind == "Range")
        {
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "row");
            __builder.AddAttribute(14, "style", "gap:10px");
            Field(__builder, 15, "Min", "70px",
                b => BoundText(b, 0, "input w-120", null, null, _bMin, v => _bMin = v));
            Field(__builder, 16, "Max", "40px",
                b => BoundText(b, 0, "input w-120", null, null, _bMax, v => _bMax = v));
            __builder.CloseElement();
        }
        if (_bKind == "Checksum")
        {
            Field(__builder, 17, "Scheme", "70px",
                b => BoundSelect(b, 0, "input w-180", null, _bScheme, v => _bScheme = v, o =>
                {
                    // The visible label differs from the submitted scheme identifier, which is
                    // what BuildDraft sends as "scheme".
                    Option(o, 0, "GS1 mod-10 (GTIN/GLN)", "gs1-mod10");
                    Option(o, 1, "IBAN mod-97", "iban-mod97");
                    Option(o, 2, "ISO 7064 MOD 11,10 (PIB)", "iso7064-mod11-10");
                }));
        }

        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "mt-8");
        Field(__builder, 20, "Condition", "70px",
            b => BoundText(b, 0, "input mono", "width:100%;max-width:640px",
                "categories.Contains(\";logistics_data;\") && transition == \"publish\"", _bCondition, v => _bCondition = v));
        __builder.OpenElement(21, "div");
        __builder.AddAttribute(22, "style", "font-size:10.5px;color:var(--text-3);margin:4px 0 0 80px");
        __builder.AddMarkupContent(23, "Empty = always applies. Variables: ");
        // Shows at most 14 variables as tags, each with its type as a tooltip; with 20 variables
        // the remainder reads "+6 more".
        foreach (var v in _vars.Take(14))
        {
            __builder.OpenElement(24, "span");
            __builder.AddAttribute(25, "class", "tag");
            __builder.AddAttribute(26, "style", "margin:0 2px");
            __builder.AddAttribute(27, "title", v.Type);
            __builder.AddContent(28, v.Name);
            __builder.CloseElement();
        }
        if (_vars.Count > 14)
        {
            __builder.OpenElement(29, "span");
            __builder.AddAttribute(30, "class", "muted");
            __builder.AddContent(31, $"+{_vars.Count - 14} more");
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.OpenElement(32, "div");
        __builder.AddAttribute(33, "class", "row");
        __builder.AddAttribute(34, "style", "gap:10px;margin-top:8px;flex-wrap:wrap");
        Field(__builder, 35, "Message (en)", "90px",
            b => BoundText(b, 0, "input", "width:280px", null, _bMsgEn, v => _bMsgEn = v));
        Field(__builder, 36, "(sr-Latn)", "70px",
            b => BoundText(b, 0, "input", "width:280px", null, _bMsgSr, v => _bMsgSr = v));
        // Each checkbox writes its own enforcement flag; clearing both is caught only when Publish
        // is pressed.
        BoundCheck(__builder, 37, " Editor", _bEnfEditor, v => _bEnfEditor = v);
        BoundCheck(__builder, 38, " Gate", _bEnfGate, v => _bEnfGate = v);
        __builder.CloseElement();

        if (_bFindings.Count > 0)
        {
            __builder.OpenElement(39, "div");
            __builder.AddAttribute(40, "class", "banner danger");
            __builder.AddAttribute(41, "style", "margin-top:10px;font-size:12px");
            __builder.OpenElement(42, "span");
            __builder.AddAttribute(43, "class", "icon");
            Icon(__builder, 44, "alert", 13);
            __builder.CloseElement();
            __builder.OpenElement(45, "div");
            __builder.AddContent(46, string.Join(" · ", _bFindings));
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.OpenElement(47, "div");
        __builder.AddAttribute(48, "class", "row");
        __builder.AddAttribute(49, "style", "gap:8px;margin-top:12px;flex-wrap:wrap");
        __builder.OpenElement(50, "button");
        __builder.AddAttribute(51, "class", "btn");
        __builder.AddAttribute(52, "disabled", _busy);
        // The draft can be dry-run even without a code; only Publish requires one.
        __builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DryRunDraftAsync));
        Icon(__builder, 54, "diagnostics", 12);
        __builder.AddContent(55, " Dry-run draft");
        __builder.CloseElement();
        __builder.OpenElement(56, "button");
        __builder.AddAttribute(57, "class", "btn accent");
        // Disabled until a code is entered, so PublishAsync never sends a draft with an empty code
        // from this button.
        __builder.AddAttribute(58, "disabled", _busy || _bCode.Length == 0);
        __builder.AddAttribute(59, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PublishAsync));
        __builder.AddContent(60, "Publish");
        __builder.CloseElement();
        __builder.OpenElement(61, "button");
        __builder.AddAttribute(62, "class", "btn ghost");
        // Cancel hides the builder and clears findings and the dirty flag, but keeps every typed
        // value for the next time the builder is opened.
        __builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showBuilder = false; _bFindings = Array.Empty<string>(); _bDirty = false; }));
        __builder.AddContent(64, "Cancel");
        __builder.CloseElement();
        __builder.CloseElement();

        __builder.CloseElement();
    };

    /// <summary>
    /// Wraps the icon component in a region so callers spend only one sequence number and the inner
    /// numbers never collide with theirs.
    /// </summary>
    private static void Icon(RenderTreeBuilder b, int seq, string name, int size)
    {
        b.OpenRegion(seq);
        b.OpenComponent<GfIcon>(0);
        b.AddComponentParameter(1, "Name", name);
        b.AddComponentParameter(2, "Size", size);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Puts a labelled field around the given fragment, which usually holds one bound input or
    /// select.
    /// </summary>
    private static void Field(RenderTreeBuilder b, int seq, string label, string labelWidth, RenderFragment content)
    {
        b.OpenRegion(seq);
        b.OpenComponent<GfField>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "LabelWidth", labelWidth);
        b.AddComponentParameter(3, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    /// <summary>
    /// Adds a value attribute only when one is given, so callers that pass none get the option text
    /// as its value.
    /// </summary>
    private static void Option(RenderTreeBuilder b, int seq, string text, string? value = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "option");
        if (value != null) b.AddAttribute(1, "value", value);
        b.AddContent(2, text);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Adds the value as content and puts the label into a markup string; the optional style is
    /// applied only to the value element.
    /// </summary>
    private static void Stat(RenderTreeBuilder b, int seq, object value, string label, string? style = null)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "div");
        b.OpenElement(1, "div");
        b.AddAttribute(2, "class", "stat-v");
        if (style != null) b.AddAttribute(3, "style", style);
        b.AddContent(4, value);
        b.CloseElement();
        b.AddMarkupContent(5, $"<div class=\"uppercase-label\">{label}</div>");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Writes changes through the caller's setter and then marks the builder dirty. This lets one
    /// helper bind every text field, while the page-level plugin select uses its own binder
    /// instead.
    /// </summary>
    private void BoundText(RenderTreeBuilder b, int seq, string cssClass, string? style, string? placeholder,
        string value, Action<string> set)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "input");
        b.AddAttribute(1, "class", cssClass);
        if (style != null) b.AddAttribute(2, "style", style);
        if (placeholder != null) b.AddAttribute(3, "placeholder", placeholder);
        b.AddAttribute(4, "value", value);
        b.AddAttribute(5, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => { set(v ?? ""); MarkBuilderDirty(); }, value));
        b.SetUpdatesAttributeName("value");
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Follows the same binding as BoundText for a select, with the option elements supplied as a
    /// fragment rendered inside it.
    /// </summary>
    private void BoundSelect(RenderTreeBuilder b, int seq, string cssClass, string? style,
        string value, Action<string> set, RenderFragment options)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "select");
        b.AddAttribute(1, "class", cssClass);
        if (style != null) b.AddAttribute(2, "style", style);
        b.AddAttribute(3, "value", value);
        b.AddAttribute(4, "onchange", EventCallback.Factory.CreateBinder(this, (string? v) => { set(v ?? ""); MarkBuilderDirty(); }, value));
        b.SetUpdatesAttributeName("value");
        b.AddContent(5, options);
        b.CloseElement();
        b.CloseRegion();
    }

    /// <summary>
    /// Binds "checked" instead of "value", so the renderer tracks the checkbox state the browser
    /// changes on click.
    /// </summary>
    private void BoundCheck(RenderTreeBuilder b, int seq, string text, bool value, Action<bool> set)
    {
        b.OpenRegion(seq);
        b.OpenElement(0, "label");
        b.AddAttribute(1, "class", "row");
        b.AddAttribute(2, "style", "gap:4px;font-size:12px");
        b.OpenElement(3, "input");
        b.AddAttribute(4, "type", "checkbox");
        b.AddAttribute(5, "checked", value);
        b.AddAttribute(6, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) => { set(v); MarkBuilderDirty(); }, value));
        b.SetUpdatesAttributeName("checked");
        b.CloseElement();
        b.AddContent(7, text);
        b.CloseElement();
        b.CloseRegion();
    }
}
