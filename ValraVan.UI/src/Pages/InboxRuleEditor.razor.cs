/*
 * Renders a modal form that creates or edits one inbox rule of type Correlation, CategoryMark,
 * ApprovalGate or View. It shows only the fields that apply to the chosen type. When the editor
 * opens, OnParametersSet copies the Rule parameter into private working fields, and the render
 * tree binds every input to those fields. Each edit goes through MarkDirty, which sets the
 * unsaved-changes flag and starts a debounced count of what the folder would match. For a View,
 * the filter can be edited as condition rows or as expression text, and InboxCondition converts
 * between the two. SaveAsync clears the fields that do not apply to the chosen type, sends a copy
 * of Rule to the service and reports the outcome through OnClose.
 */
using System.Globalization;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Modal editor for an inbox rule.
/// Used both to Create (IsNew=true) and Edit (Rule passed in).
/// </summary>
[Authorize]
public class InboxRuleEditor : ComponentBase
{
    /// <summary>
    /// The ViewFilter of the rule as it stood when the editor opened. KeptLabel and BuildViewFilter
    /// read the kept dimensions back from it, so values a condition cannot express are saved
    /// unchanged.
    /// </summary>
    private UiInboxViewFilter? _loadedFilter;

    /// <summary>
    /// Null while the expression parses, otherwise the reason the service gives for rejecting it.
    /// </summary>
    private string? _expressionError;

    /// <summary>Grey suggestion only — never submitted.</summary>
    private const string ExamplePlaceholder = "source == \"github\" && pull_request.state == \"open\"";

    /// <summary>
    /// True when the expression is not blank but InboxCondition.Recover produced no rows from it.
    /// While it is true, the row builder is hidden and ComposeCondition does not overwrite the
    /// text.
    /// </summary>
    private bool _expressionIsHandWritten;

    /// <summary>
    /// Offered only when the folder lists Events or Any. BuildViewFilter ANDs it with that check,
    /// so a leftover true is dropped once the rows go back to Aggregates.
    /// </summary>
    private bool _viewLatestPerThread;

    [Inject] private ILogger<InboxRuleEditor> Logger { get; set; } = default!;
    /// <summary>
    /// Nothing renders while this is false. The switch from false to true, tracked through
    /// _lastOpen, is what reloads the form from Rule.
    /// </summary>
    [Parameter] public bool Open { get; set; }
    /// <summary>
    /// Read when the editor opens. Edits go to the private fields, and SaveAsync and RunTest build
    /// new records from it with a with-expression rather than changing it.
    /// </summary>
    [Parameter] public UiInboxRule Rule { get; set; } = new();
    [Inject] private IUiInboxRuleService RuleService { get; set; } = default!;
    /// <summary>
    /// Chooses CreateAsync or UpdateAsync on save, and the header icon and title.
    /// </summary>
    [Parameter] public bool IsNew { get; set; }
    /// <summary>
    /// Invoked with true after a successful save and with false on cancel.
    /// </summary>
    [Parameter] public EventCallback<bool> OnClose { get; set; }

    /// <summary>
    /// Working copy of the form. List-valued settings are held here as typed csv text and split
    /// back into lists only by SaveAsync and RunTest.
    /// </summary>
    private string _name = "";
    /// <summary>
    /// Starts as Correlation, the same default OnParametersSet uses when the loaded rule has a
    /// blank type.
    /// </summary>
    private string _ruleType = "Correlation";
    private string _category = "";
    private string _approverTargets = "";
    private IReadOnlyList<string> _keptDimensions = Array.Empty<string>();
    private string _titlePattern = "";
    private string _correlationTemplate = "";
    private string _sources = "";
    private string _contentTypes = "";
    /// <summary>
    /// Bound to a number input whose min 0 and max 9999 are browser attributes only; no further
    /// limit on the value is applied here.
    /// </summary>
    private int _priority = 100;
    private bool _enabled = true;

    /// <summary>
    /// Used only by the Test button. It is neither saved nor marked dirty.
    /// </summary>
    private string _sampleTitle = "";
    /// <summary>
    /// Filled from the service in OnInitializedAsync and left empty if that call fails. It feeds
    /// the content-type datalist and EmptyFolderHint.
    /// </summary>
    private IReadOnlyList<UiInboxContentType> _contentTypeSuggestions = Array.Empty<UiInboxContentType>();
    /// <summary>
    /// The catalog of filterable fields. While it is empty, the condition-row builder is not shown
    /// and the expression can only be typed.
    /// </summary>
    private IReadOnlyList<UiInboxField> _fields = Array.Empty<UiInboxField>();

    /// <summary>
    /// The whole saved filter as an expression.
    /// </summary>
    private string _viewExpression = "";

    /// <summary>
    /// The saved filter as condition rows, while the expression can be shown as rows.
    /// </summary>
    private readonly List<InboxConditionRow> _conditionRows = new();

    /// <summary>
    /// Holds one of the option values Aggregates, Events or Any. OverAggregates and the
    /// latest-per-thread checkbox depend on it.
    /// </summary>
    private string _viewRows = "Aggregates";

    /// <summary>
    /// Builds the markup by hand with fixed sequence literals, so Blazor's diff can match each
    /// source position across renders. Helpers use several numbers in a row, which explains the
    /// gaps: AddIcon at 9 uses 9, 10 and 11, so the next element starts at 13.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While closed, nothing renders at all, including the datalist and the dirty guard further
        // down.
        if (!Open)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-scrim");
        // A click on the dimmed backdrop cancels the editor, just like the close and Cancel
        // buttons do.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal");
        builder.AddAttribute(5, "style", "width:580px");
        // Stops clicks inside the dialog from bubbling to the backdrop's handler, which would
        // otherwise close the editor on every click in the form.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "modal-hd");
        AddIcon(builder, 9, IsNew ? "plus" : "settings", 13);
        builder.OpenElement(13, "span");
        builder.AddAttribute(14, "class", "modal-title");
        builder.AddContent(15, IsNew ? "New inbox rule" : "Edit inbox rule");
        builder.CloseElement();
        builder.AddMarkupContent(16, "<div class=\"spacer\"></div>");
        builder.OpenElement(17, "button");
        builder.AddAttribute(18, "class", "btn btn-sm btn-icon ghost");
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        AddIcon(builder, 20, "x", 12);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "modal-bd");

        builder.OpenElement(26, "div");
        builder.AddMarkupContent(27, "<div class=\"uppercase-label mb-4\">Name</div>");
        builder.OpenElement(28, "input");
        builder.AddAttribute(29, "class", "input");
        // A bound input does not need a placeholder here, since the name is required by CanSave
        // before Save is enabled.
        AddBoundValue(builder, 30, _name, v => _name = v, MarkDirty);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(33, "div");
        builder.AddMarkupContent(34, "<div class=\"uppercase-label mb-4\">Rule type</div>");
        builder.OpenElement(35, "select");
        builder.AddAttribute(36, "class", "input");
        // Changing the type only changes which sections render below. Values typed into hidden
        // sections stay in their fields until SaveAsync clears those that do not apply.
        AddBoundValue(builder, 37, _ruleType, v => _ruleType = v, MarkDirty);
        builder.OpenElement(39, "option");
        builder.AddAttribute(40, "value", "Correlation");
        builder.AddMarkupContent(41, "Correlation — stamp a cross-source CorrelationId");
        builder.CloseElement();
        builder.OpenElement(43, "option");
        builder.AddAttribute(44, "value", "CategoryMark");
        builder.AddMarkupContent(45, "CategoryMark — stamp a Category on matching items");
        builder.CloseElement();
        builder.OpenElement(47, "option");
        builder.AddAttribute(48, "value", "ApprovalGate");
        builder.AddMarkupContent(49, "ApprovalGate — require a privileged approver to Complete/Reject");
        builder.CloseElement();
        builder.OpenElement(51, "option");
        builder.AddAttribute(52, "value", "View");
        builder.AddMarkupContent(53, "View — a saved inbox filter (virtual folder)");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "<div class=\"muted\" style=\"font-size:10.5px;margin-top:3px\">Determines which field(s) below apply.</div>");
        builder.CloseElement();

        // Shown for every type except View, matching CanSave, which requires a title pattern for
        // all non-View types.
        if (_ruleType != "View")
        {
            builder.OpenElement(56, "div");
            builder.AddMarkupContent(57, "<div class=\"uppercase-label mb-4\">Title pattern (regex)</div>");
            builder.OpenElement(58, "input");
            builder.AddAttribute(59, "class", "input");
            AddBoundValue(builder, 60, _titlePattern, v => _titlePattern = v, MarkDirty);
            builder.CloseElement();
            builder.AddMarkupContent(63, "<div class=\"muted\" style=\"font-size:10.5px;margin-top:3px\">Use named captures like <code>(?&lt;key&gt;[A-Z]+-\\d+)</code></div>");
            builder.CloseElement();
        }

        if (_ruleType == "Correlation")
        {
            builder.OpenElement(64, "div");
            builder.AddMarkupContent(65, "<div class=\"uppercase-label mb-4\">Correlation template</div>");
            builder.OpenElement(66, "input");
            builder.AddAttribute(67, "class", "input");
            AddBoundValue(builder, 68, _correlationTemplate, v => _correlationTemplate = v, MarkDirty);
            builder.CloseElement();
            builder.AddMarkupContent(71, "<div class=\"muted\" style=\"font-size:10.5px;margin-top:3px\">Reference captures with <code>{key}</code> — e.g. <code>activity:jira:{key}</code></div>");
            builder.CloseElement();
        }

        if (_ruleType == "CategoryMark")
        {
            builder.OpenElement(72, "div");
            builder.AddMarkupContent(73, "<div class=\"uppercase-label mb-4\">Category</div>");
            builder.OpenElement(74, "input");
            builder.AddAttribute(75, "class", "input");
            builder.AddAttribute(76, "placeholder", "e.g. ops, security, review");
            AddBoundValue(builder, 77, _category, v => _category = v, MarkDirty);
            builder.CloseElement();
            builder.AddMarkupContent(80, "<div class=\"muted\" style=\"font-size:10.5px;margin-top:3px\">Stamped on matching items that have no category yet.</div>");
            builder.CloseElement();
        }

        if (_ruleType == "ApprovalGate")
        {
            builder.OpenElement(81, "div");
            builder.AddMarkupContent(82, "<div class=\"uppercase-label mb-4\">Approver targets</div>");
            builder.OpenElement(83, "input");
            builder.AddAttribute(84, "class", "input");
            builder.AddAttribute(85, "placeholder", "csv — e.g. Role:admin, Group:approvers, UserId:<sub>");
            AddBoundValue(builder, 86, _approverTargets, v => _approverTargets = v, MarkDirty);
            builder.CloseElement();
            builder.AddMarkupContent(89, "<div class=\"muted\" style=\"font-size:10.5px;margin-top:3px\">Only these may Complete/Reject matching items. Types: <code>Role</code>, <code>Group</code>, <code>UserId</code>, <code>DocumentOwner</code>. Empty ⇒ no one (fail-closed).</div>");
            builder.CloseElement();
        }

        // The View section has three parts: which rows the folder draws from, the filter as
        // condition rows plus expression text, and a live description with a match count.
        if (_ruleType == "View")
        {
            builder.OpenElement(90, "div");
            builder.AddMarkupContent(91, "<div class=\"uppercase-label mb-4\">What this folder lists</div>");
            builder.AddMarkupContent(92, "<div class=\"muted\" style=\"font-size:10.5px;margin-bottom:6px\">Which rows it is drawn from — not a filter on them.</div>");

            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "style", "margin-bottom:8px");
            builder.OpenElement(95, "select");
            builder.AddAttribute(96, "class", "input");
            builder.AddAttribute(97, "style", "width:100%");
            AddBoundValue(builder, 98, _viewRows, v => _viewRows = v, MarkDirty);
            builder.OpenElement(100, "option");
            builder.AddAttribute(101, "value", "Aggregates");
            builder.AddMarkupContent(102, "Things — what the inbox itself shows");
            builder.CloseElement();
            builder.OpenElement(104, "option");
            builder.AddAttribute(105, "value", "Events");
            builder.AddMarkupContent(106, "Activity — pull requests, messages, what happened to them");
            builder.CloseElement();
            builder.OpenElement(108, "option");
            builder.AddAttribute(109, "value", "Any");
            builder.AddContent(110, "Both");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // Latest-per-thread makes sense only over activity, so it is hidden when the folder
            // lists Aggregates.
            if (_viewRows != "Aggregates")
            {
                builder.OpenElement(111, "label");
                builder.AddAttribute(112, "class", "row");
                builder.AddAttribute(113, "style", "gap:8px;align-items:flex-start;margin-bottom:8px");
                builder.OpenElement(114, "input");
                builder.AddAttribute(115, "type", "checkbox");
                // The checkbox is bound by hand, like AddBoundValue does for strings.
                // SetUpdatesAttributeName tells the renderer that the browser itself changes
                // checked when onchange fires.
                builder.AddAttribute(116, "checked", BindConverter.FormatValue(_viewLatestPerThread));
                builder.AddAttribute(117, "onchange", EventCallback.Factory.CreateBinder(this, (bool v) =>
                {
                    _viewLatestPerThread = v;
                    MarkDirty();
                }, _viewLatestPerThread));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(119,
                    "<span class=\"flex-1 min-w-0\"><span>Only the latest in each conversation</span>"
                    + "<span class=\"fs-11 muted\" style=\"display:block\">"
                    + "One row per pull request, thread or build — the event that happened last. "
                    + "Add a type of <code>github.pull_request.</code> and this folder lists pull requests by their current state."
                    + "</span></span>");
                builder.CloseElement();
            }

            builder.OpenElement(120, "div");
            builder.AddAttribute(121, "style", "margin-top:14px;border-top:1px solid var(--border);padding-top:10px");
            builder.AddMarkupContent(122, "<div class=\"uppercase-label mb-4\">Which of them</div>");
            builder.AddMarkupContent(123,
                "<div class=\"muted\" style=\"font-size:10.5px;margin-bottom:6px\">"
                + "The whole filter. Rows and text are the same condition — edit either. "
                + "Fields are the row's own (<code>status</code>, <code>source</code>) and "
                + "whatever each source says its payloads carry (<code>pull_request.state</code>)."
                + "</div>");

            // Lists the dimensions kept from the loaded filter that the expression cannot say, so
            // the user knows the folder is narrower than the text shows.
            if (_keptDimensions.Count > 0)
            {
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "style", "font-size:10.5px;margin-bottom:6px;color:var(--warn)");
                builder.AddContent(126, "Also filtered by ");
                builder.AddContent(127, string.Join(", ", _keptDimensions.Select(KeptLabel)));
                builder.AddContent(128, " — kept as saved, because it matches a thing one of whose children matches and a condition cannot say that.");
                builder.CloseElement();
            }

            // Rows appear only when the catalog has fields and the expression could be turned back
            // into rows. Otherwise only the textarea is offered.
            if (_fields.Count > 0 && !_expressionIsHandWritten)
            {
                // Each row's handlers capture that row object and write directly into it.
                // ComposeCondition then rebuilds the whole expression from all rows.
                foreach (var row in _conditionRows)
                {
                    builder.OpenElement(129, "div");
                    builder.AddAttribute(130, "class", "row");
                    builder.AddAttribute(131, "style", "gap:6px;margin-bottom:6px;align-items:center;flex-wrap:wrap");

                    builder.OpenElement(132, "select");
                    builder.AddAttribute(133, "class", "input flex-1 min-w-0");
                    // The first option has an empty value, so a row with no field picked keeps an
                    // empty Path.
                    AddBoundValue(builder, 134, row.Path, v => row.Path = v, ComposeCondition);
                    builder.OpenElement(136, "option");
                    builder.AddAttribute(137, "value");
                    builder.AddMarkupContent(138, "Pick a field…");
                    builder.CloseElement();
                    foreach (var field in _fields)
                    {
                        builder.OpenElement(139, "option");
                        builder.AddAttribute(140, "value", field.Path);
                        builder.AddContent(141, field.Label);
                        builder.AddContent(142, " (");
                        builder.AddContent(143, field.Path);
                        builder.AddContent(144, ")");
                        builder.CloseElement();
                    }
                    builder.CloseElement();

                    builder.OpenElement(146, "select");
                    builder.AddAttribute(147, "class", "input");
                    builder.AddAttribute(148, "style", "width:150px");
                    AddBoundValue(builder, 149, row.Operator, v => row.Operator = v, ComposeCondition);
                    AddOption(builder, 151, "==", "is");
                    AddOption(builder, 155, "!=", "is not");
                    AddOption(builder, 159, "StartsWith", "starts with");
                    AddOption(builder, 163, "!StartsWith", "does not start with");
                    AddOption(builder, 167, "EndsWith", "ends with");
                    AddOption(builder, 171, "Contains", "contains");
                    AddOption(builder, 175, "!Contains", "does not contain");
                    builder.CloseElement();

                    // When the catalog lists values for the chosen field, a select with an empty
                    // "not set" choice is offered. Otherwise a free-text input is used.
                    var values = ValuesFor(row.Path);
                    if (values != null && values.Count > 0)
                    {
                        builder.OpenElement(178, "select");
                        builder.AddAttribute(179, "class", "input flex-1 min-w-0");
                        AddBoundValue(builder, 180, row.Value, v => row.Value = v, ComposeCondition);
                        builder.OpenElement(182, "option");
                        builder.AddAttribute(183, "value");
                        builder.AddContent(184, "(nothing / not set)");
                        builder.CloseElement();
                        foreach (var value in values)
                        {
                            builder.OpenElement(185, "option");
                            builder.AddAttribute(186, "value", value);
                            builder.AddContent(187, value);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.OpenElement(188, "input");
                        builder.AddAttribute(189, "class", "input flex-1 min-w-0");
                        // Only the content_type field gets the suggestions datalist. For any other
                        // path the value is null, which Blazor renders by leaving the attribute
                        // out.
                        builder.AddAttribute(190, "list", row.Path == "content_type" ? "inbox-content-types" : null);
                        builder.AddAttribute(191, "placeholder", "value — leave empty for “not set”");
                        AddBoundValue(builder, 192, row.Value, v => row.Value = v, ComposeCondition);
                        builder.CloseElement();
                    }

                    builder.OpenElement(194, "button");
                    builder.AddAttribute(195, "type", "button");
                    builder.AddAttribute(196, "class", "btn btn-sm ghost");
                    builder.AddAttribute(197, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                    {
                        // Runs in the click handler, after rendering has finished, so removing
                        // from the list does not disturb the loop. The expression is then
                        // recomposed without this row.
                        _conditionRows.Remove(row);
                        ComposeCondition();
                    }));
                    AddIcon(builder, 198, "x", 12);
                    builder.CloseElement();
                    builder.CloseElement();
                }

                builder.OpenElement(201, "button");
                builder.AddAttribute(202, "type", "button");
                builder.AddAttribute(203, "class", "btn btn-sm ghost");
                builder.AddAttribute(204, "style", "margin-bottom:8px");
                builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // Appends a blank row and recomposes, so the text always mirrors the current
                    // list of rows.
                    _conditionRows.Add(new InboxConditionRow());
                    ComposeCondition();
                }));
                builder.AddMarkupContent(206, "Add a condition");
                builder.CloseElement();
            }

            builder.OpenElement(207, "textarea");
            builder.AddAttribute(208, "class", "input");
            builder.AddAttribute(209, "style", "width:100%;font-family:var(--mono);font-size:11px;min-height:52px");
            builder.AddAttribute(210, "placeholder", ExamplePlaceholder);
            // The reverse direction: typing here rebuilds the rows from the text through
            // OnExpressionTyped.
            AddBoundValue(builder, 211, _viewExpression, v => _viewExpression = v, OnExpressionTyped);
            builder.CloseElement();

            // A parse error from the service takes precedence over the hand-written note, so only
            // one message shows under the textarea.
            if (_expressionError != null)
            {
                builder.OpenElement(213, "div");
                builder.AddAttribute(214, "style", "color:var(--danger);font-size:11px;margin-top:4px");
                builder.AddContent(215, _expressionError);
                builder.CloseElement();
            }
            else if (_expressionIsHandWritten)
            {
                builder.AddMarkupContent(216,
                    "<div class=\"muted\" style=\"font-size:10px;margin-top:4px\">"
                    + "Written by hand — this says more than the rows can show, so they are "
                    + "hidden rather than shown wrong. Simplify it to an <code>&amp;&amp;</code> "
                    + "chain, or clear it, to go back to building."
                    + "</div>");
            }
            builder.CloseElement();

            builder.OpenElement(218, "div");
            builder.AddAttribute(219, "style", "margin-top:14px;border-top:1px solid var(--border);padding-top:10px");
            builder.AddMarkupContent(220, "<div class=\"uppercase-label mb-4\">This folder asks</div>");
            builder.OpenElement(221, "div");
            builder.AddAttribute(222, "style", "font-size:11px;font-family:var(--mono)");
            // Uses the same BuildViewFilter that the match count and SaveAsync use, so the
            // description is what would be saved.
            builder.AddContent(223, BuildViewFilter().Describe());
            builder.CloseElement();

            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "muted");
            builder.AddAttribute(227, "style", "font-size:11px;margin-top:8px");
            // The four states of _matchCount: null shows checking, negative shows failure, zero
            // shows a warning with a hint, and any other count is shown with a plural, e.g. 1
            // gives "1 item" and 3 gives "3 items".
            if (_matchCount is null)
            {
                builder.AddMarkupContent(228, "<span class=\"dim\">checking…</span>");
            }
            else if (_matchCount < 0)
            {
                builder.AddMarkupContent(229, "<span class=\"dim\">could not check what this matches</span>");
            }
            else if (_matchCount == 0)
            {
                builder.OpenElement(230, "span");
                builder.AddAttribute(231, "style", "color:var(--warn)");
                builder.AddContent(232, "matches nothing right now");
                // Adds a specific reason when EmptyFolderHint finds one; otherwise it adds an
                // empty string.
                builder.AddContent(233, EmptyFolderHint());
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(234, "span");
                builder.AddContent(235, "matches ");
                builder.AddContent(236, _matchCount);
                builder.AddContent(237, " item");
                builder.AddContent(238, _matchCount.GetValueOrDefault() == 1 ? "" : "s");
                builder.AddContent(239, " right now");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // Sources and content types apply only to non-View rules; SaveAsync empties them for a
        // View.
        if (_ruleType != "View")
        {
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "row");
            builder.AddAttribute(242, "style", "gap:12px");
            builder.OpenElement(243, "div");
            builder.AddAttribute(244, "class", "flex-1");
            builder.AddMarkupContent(245, "<div class=\"uppercase-label mb-4\">Sources (csv)</div>");
            builder.OpenElement(246, "input");
            builder.AddAttribute(247, "class", "input");
            builder.AddAttribute(248, "placeholder", "empty = any · e.g. github,jira");
            AddBoundValue(builder, 249, _sources, v => _sources = v, MarkDirty);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(252, "div");
            builder.AddAttribute(253, "class", "flex-1");
            builder.AddMarkupContent(254, "<div class=\"uppercase-label mb-4\">Content types (csv)</div>");
            builder.OpenElement(255, "input");
            builder.AddAttribute(256, "class", "input");
            builder.AddAttribute(257, "list", "inbox-content-types");
            builder.AddAttribute(258, "placeholder", "empty = any");
            AddBoundValue(builder, 259, _contentTypes, v => _contentTypes = v, MarkDirty);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(261, "div");
        builder.AddAttribute(262, "class", "row");
        builder.AddAttribute(263, "style", "gap:16px;align-items:flex-end");
        builder.OpenElement(264, "div");
        builder.AddMarkupContent(265, "<div class=\"uppercase-label mb-4\">Priority</div>");
        builder.OpenElement(266, "input");
        builder.AddAttribute(267, "class", "input w-110");
        builder.AddAttribute(268, "type", "number");
        builder.AddAttribute(269, "min", "0");
        builder.AddAttribute(270, "max", "9999");
        // Formatted and parsed with the invariant culture, so the number reads the same whatever
        // the browser or server locale is.
        builder.AddAttribute(271, "value", BindConverter.FormatValue(_priority, CultureInfo.InvariantCulture));
        builder.AddAttribute(272, "onchange", EventCallback.Factory.CreateBinder(this, (int v) =>
        {
            _priority = v;
            MarkDirty();
        }, _priority, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(274, "label");
        builder.AddAttribute(275, "class", "row");
        builder.AddAttribute(276, "style", "gap:6px;cursor:pointer;padding-bottom:5px");
        builder.OpenElement(277, "span");
        // A styled span is used instead of a checkbox. Each click flips _enabled and marks the
        // form dirty.
        builder.AddAttribute(278, "class", "toggle " + (_enabled ? "on" : ""));
        builder.AddAttribute(279, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            _enabled = !_enabled;
            MarkDirty();
        }));
        builder.CloseElement();
        builder.AddMarkupContent(281, "<span class=\"fs-12\">Enabled</span>");
        builder.CloseElement();
        builder.CloseElement();

        // Testing runs the regex and template, which a View does not have, so the section is
        // hidden for it.
        if (_ruleType != "View")
        {
            builder.AddMarkupContent(282, "<hr class=\"hr\">");
            builder.OpenElement(283, "div");
            builder.AddMarkupContent(284, "<div style=\"font-size:12px;font-weight:600\">Test pattern</div>");
            builder.AddMarkupContent(285, "<div class=\"muted\" style=\"font-size:11px;margin-bottom:6px\">Run the regex + template against a sample title without saving.</div>");
            builder.OpenElement(286, "div");
            builder.AddAttribute(287, "class", "row");
            builder.AddAttribute(288, "style", "gap:6px");
            builder.OpenElement(289, "input");
            builder.AddAttribute(290, "class", "input flex-1");
            builder.AddAttribute(291, "placeholder", "Sample title");
            builder.AddAttribute(292, "value", BindConverter.FormatValue(_sampleTitle));
            // Bound without MarkDirty, so typing a sample title neither flags unsaved changes nor
            // triggers a recount.
            builder.AddAttribute(293, "onchange", EventCallback.Factory.CreateBinder(this, v => _sampleTitle = v ?? "", _sampleTitle));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.OpenElement(295, "button");
            builder.AddAttribute(296, "class", "btn");
            builder.AddAttribute(297, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunTest));
            AddIcon(builder, 298, "play", 12);
            builder.AddContent(301, " Test");
            builder.CloseElement();
            builder.CloseElement();

            if (_testResult != null)
            {
                builder.OpenElement(302, "div");
                builder.AddAttribute(303, "class", "banner " + (_testResult.Matched ? "success" : ""));
                builder.AddAttribute(304, "style", "margin-top:8px");
                builder.OpenElement(305, "span");
                builder.AddAttribute(306, "class", "icon");
                AddIcon(builder, 307, _testResult.Matched ? "check" : "bolt", 13);
                builder.CloseElement();
                builder.OpenElement(311, "div");
                // An error wins. For CategoryMark and ApprovalGate a match echoes the form's
                // category or approvers. Any other match shows the CorrelationId that the service
                // returned.
                if (_testResult.Error != null)
                {
                    builder.AddContent(312, "Error: ");
                    builder.AddContent(313, _testResult.Error);
                }
                else if (_testResult.Matched && _ruleType == "CategoryMark")
                {
                    builder.AddMarkupContent(314, "Matched — would stamp category ");
                    builder.OpenElement(315, "code");
                    builder.AddContent(316, string.IsNullOrWhiteSpace(_category) ? "(unset)" : _category);
                    builder.CloseElement();
                }
                else if (_testResult.Matched && _ruleType == "ApprovalGate")
                {
                    builder.AddMarkupContent(317, "Matched — gate applies; approvers: ");
                    builder.OpenElement(318, "code");
                    builder.AddContent(319, string.IsNullOrWhiteSpace(_approverTargets) ? "(none — fail-closed)" : _approverTargets);
                    builder.CloseElement();
                }
                else if (_testResult.Matched)
                {
                    builder.AddContent(320, "Matched. CorrelationId: ");
                    builder.OpenElement(321, "code");
                    builder.AddContent(322, _testResult.CorrelationId);
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(323, "No match.");
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Set by SaveAsync when the service throws or an update finds no rule. It is cleared at
        // the start of the next save and when the editor reopens.
        if (_saveError != null)
        {
            builder.OpenElement(324, "div");
            builder.AddAttribute(325, "class", "banner danger");
            builder.OpenElement(326, "span");
            builder.AddAttribute(327, "class", "icon");
            AddIcon(builder, 328, "alert", 13);
            builder.CloseElement();
            builder.OpenElement(332, "div");
            builder.AddContent(333, _saveError);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(335, "div");
        builder.AddAttribute(336, "class", "modal-ft");
        builder.OpenElement(337, "button");
        builder.AddAttribute(338, "class", "btn");
        builder.AddAttribute(339, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddContent(340, "Cancel");
        builder.CloseElement();
        builder.OpenElement(342, "button");
        builder.AddAttribute(343, "class", "btn accent");
        builder.AddAttribute(344, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // CanSave also checks _saving, so the button stays disabled while a save is in flight.
        builder.AddAttribute(345, "disabled", !CanSave);
        builder.AddContent(346, _saving ? "Saving…" : "Save");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        // Shared suggestion list, referenced by id from the content-types input and from any
        // condition row whose field is content_type. The value is the type, and the label says
        // whether it lives on things or activity.
        builder.OpenElement(347, "datalist");
        builder.AddAttribute(348, "id", "inbox-content-types");
        foreach (var type in _contentTypeSuggestions)
        {
            builder.OpenElement(349, "option");
            builder.AddAttribute(350, "value", type.Value);
            builder.AddContent(351, type.OnAggregates ? "thing" : "activity");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Receives the current _dirty on every render, so resetting the flag before OnClose lets
        // the parent close the editor without a leave prompt.
        builder.OpenComponent<GfDirtyGuard>(352);
        builder.AddComponentParameter(353, "Dirty", _dirty);
        builder.AddComponentParameter(354, "Message", "You have unsaved changes — save or cancel before leaving.");
        builder.AddComponentParameter(355, "BannerStyle", "margin-top:8px");
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses two sequence numbers, sequence and sequence + 1. A null from the binder is stored as an
    /// empty string, and afterChange runs after the setter, so it sees the new value. Binding to
    /// change rather than input means it fires when a value is committed, not on every keystroke.
    /// </summary>
    private void AddBoundValue(RenderTreeBuilder builder, int sequence, string value, Action<string> setter, Action afterChange)
    {
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(value));
        builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder(this, v =>
        {
            setter(v ?? "");
            afterChange();
        }, value));
        builder.SetUpdatesAttributeName("value");
    }

    /// <summary>
    /// Uses three sequence numbers, so callers leave a gap of at least three before their next one.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<GfIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses three sequence numbers; the operator options are spaced four apart.
    /// </summary>
    private static void AddOption(RenderTreeBuilder builder, int sequence, string value, string text)
    {
        builder.OpenElement(sequence, "option");
        builder.AddAttribute(sequence + 1, "value", value);
        builder.AddContent(sequence + 2, text);
        builder.CloseElement();
    }

    /// <summary>
    /// The values the catalog offers for a field, or none when the field lists no values.
    /// </summary>
    private IReadOnlyList<string> ValuesFor(string path) =>
        _fields.FirstOrDefault(f => f.Path == path)?.Values ?? Array.Empty<string>();

    /// <summary>
    /// Rewrites the expression from the rows, unless the expression was written by hand, then
    /// checks it again.
    /// </summary>
    private void ComposeCondition()
    {
        // Marking the form dirty starts one count. ValidateExpressionAsync starts another after
        // validation, and _matchGeneration makes the earlier one drop its answer.
        MarkDirty();
        if (_expressionIsHandWritten)
        {
            // The rows are hidden in this state, so the hand-written text stays as is and is only
            // checked again.
            ValidateExpressionAsync();
            return;
        }

        // OverAggregates is passed so the composed text can depend on whether the folder lists
        // things or activity.
        _viewExpression = InboxCondition.Compose(_conditionRows, _fields, OverAggregates);
        ValidateExpressionAsync();
    }

    /// <summary>
    /// Rebuilds the rows from a typed expression; when none can be recovered the expression is
    /// treated as hand-written and the rows are hidden.
    /// </summary>
    private void OnExpressionTyped()
    {
        // A blank text yields no rows and is not treated as hand-written, so the builder reappears
        // empty. A non-blank text that Recover cannot map yields no rows and is marked
        // hand-written.
        _conditionRows.Clear();
        var recovered = InboxCondition.Recover(_viewExpression, _fields, OverAggregates);
        if (recovered != null)
            _conditionRows.AddRange(recovered);
        _expressionIsHandWritten = !string.IsNullOrWhiteSpace(_viewExpression) && _conditionRows.Count == 0;
        MarkDirty();
        ValidateExpressionAsync();
    }

    /// <summary>
    /// The text for a kept dimension, read from the filter that was loaded.
    /// </summary>
    private string KeptLabel(string dimension) => dimension switch
    {
        "Status" => $"status {_loadedFilter?.Status}",
        "Priority" => $"priority {_loadedFilter?.Priority}",
        "ContentType" => "Approval",
        "CanonicalTag" => $"tag {_loadedFilter?.CanonicalTag}",
        _ => dimension
    };

    /// <summary>
    /// Asks the service whether the whole expression parses, so a folder the search would reject
    /// says why instead of quietly matching nothing.
    /// </summary>
    private async Task ValidateExpressionAsync()
    {
        // A null answer means the expression parses. InvokeAsync brings the re-render back onto
        // the component's dispatcher after the awaited service call.
        _expressionError = await RuleService.ValidateExpressionAsync(_viewExpression);
        await InvokeAsync(StateHasChanged);
        await RefreshMatchCountAsync();
    }

    /// <summary>
    /// For example, a CategoryMark with a title pattern but a blank category cannot be saved, while
    /// an ApprovalGate with only a name and title pattern can.
    /// </summary>
    private bool CanSave =>
        !_saving
        && !string.IsNullOrWhiteSpace(_name)
        // A view has no title pattern; every other rule type needs one.
        && (_ruleType == "View" || !string.IsNullOrWhiteSpace(_titlePattern))
        && _ruleType switch
        {
            "Correlation" => !string.IsNullOrWhiteSpace(_correlationTemplate),
            // An empty category would stamp nothing.
            "CategoryMark" => !string.IsNullOrWhiteSpace(_category),
            // An ApprovalGate with no targets may be saved; it fails closed.
            _ => true
        };

    /// <summary>
    /// Both catalog reads share one try block. If the field read throws after the content types
    /// arrived, the suggestions stay and the field list stays empty.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Suggestions stay empty when this fails; the editor still works.
        try
        {
            _contentTypeSuggestions = await RuleService.GetContentTypesAsync();
            _fields = await RuleService.GetFieldsAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Could not read the entity catalog; rule editor suggestions hidden");
        }
    }

    /// <summary>
    /// Reloads only on the closed-to-open transition, so re-renders from the parent while the
    /// editor is open do not overwrite what the user has typed.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Open && !_lastOpen)
        {
            _name = Rule.Name;
            _ruleType = string.IsNullOrWhiteSpace(Rule.RuleType) ? "Correlation" : Rule.RuleType;
            _category = Rule.Category ?? "";
            // Joined with a comma and a space; SplitCsv trims entries, so the list comes back the
            // same on save.
            _approverTargets = string.Join(", ", Rule.ApproverTargets);
            _titlePattern = Rule.TitlePattern;
            _correlationTemplate = Rule.CorrelationTemplate;
            _sources = string.Join(",", Rule.Sources);
            _contentTypes = string.Join(",", Rule.ContentTypes);

            _loadedFilter = Rule.ViewFilter;
            var loaded = _loadedFilter;
            // FromDimensions turns the loaded filter's structured dimensions into expression text,
            // plus the names of those it could not express. Those names become _keptDimensions.
            var (composed, keptDimensions) = InboxCondition.FromDimensions(
                loaded?.Source,
                loaded?.Kind,
                loaded?.Status,
                loaded?.Priority,
                loaded?.ContentType,
                loaded?.CanonicalTag,
                loaded?.ExcludeContentTypes);
            _keptDimensions = keptDimensions;
            // A missing filter or blank Rows falls back to Aggregates.
            _viewRows = string.IsNullOrWhiteSpace(loaded?.Rows) ? "Aggregates" : loaded.Rows;
            _viewLatestPerThread = loaded?.LatestPerThread ?? false;
            // The composed part and the saved expression are joined with &&, and blank parts are
            // skipped. For example, "a" and "b" give "a && b", while "a" and "" give just "a".
            _viewExpression = string.Join(" && ",
                new[] { composed, loaded?.Expression ?? "" }.Where(p => !string.IsNullOrWhiteSpace(p)));
            _conditionRows.Clear();
            // Rows are recovered with the catalog fields available at this moment; if the recovery
            // yields no rows for a non-blank text, the text is treated as hand-written.
            var recovered = InboxCondition.Recover(_viewExpression, _fields, OverAggregates);
            if (recovered != null)
                _conditionRows.AddRange(recovered);
            _expressionIsHandWritten = !string.IsNullOrWhiteSpace(_viewExpression)
                && _conditionRows.Count == 0;
            _priority = Rule.Priority;
            _enabled = Rule.Enabled;
            _sampleTitle = "";
            _testResult = null;
            _saveError = null;
            // Loading values into the fields is not an edit, so the flag is cleared after them.
            // _matchCount set to null shows "checking…" until the new count arrives.
            _dirty = false;
            _matchCount = null;
            RefreshMatchCountAsync();
        }
        // Recorded on every call, so the next call can tell whether Open just became true.
        _lastOpen = Open;
    }

    private bool _testRunning;
    private UiInboxRuleTestResult? _testResult;
    private bool _saving;
    private string? _saveError;
    /// <summary>
    /// The Open value seen by the previous OnParametersSet call.
    /// </summary>
    private bool _lastOpen;

    /// <summary>
    /// True once anything is edited after the editor opens; cleared when the editor opens, on cancel
    /// and after a successful save. <see cref="GfDirtyGuard"/> drives the browser's leave-confirmation
    /// prompt off this flag.
    /// </summary>
    private bool _dirty;

    /// <summary>
    /// How many items the folder being edited matched the last time it was asked. Null while it is being
    /// worked out; -1 when it could not be counted.
    /// </summary>
    private int? _matchCount;

    /// <summary>
    /// Each change of the filter asks once, not once per keystroke: the count waits out a short pause and
    /// <see cref="RefreshMatchCountAsync"/> drops the answer once a newer question has started.
    /// </summary>
    private int _matchGeneration;

    /// <summary>
    /// The count task is started without awaiting it; RefreshMatchCountAsync handles its own
    /// failures and stale answers.
    /// </summary>
    private void MarkDirty()
    {
        _dirty = true;
        _ = RefreshMatchCountAsync();
    }

    private async Task RefreshMatchCountAsync()
    {
        // Each call takes a new generation number and shows "checking…" at once.
        var generation = ++_matchGeneration;
        _matchCount = null;
        StateHasChanged();
        try
        {
            // For example, edits at 0 ms and 100 ms get generations 1 and 2. When the first call
            // wakes at 350 ms it sees generation 2 and returns, so only the second asks the
            // service.
            await Task.Delay(350);
            if (generation != _matchGeneration)
                return;

            var filter = BuildViewFilter();
            var count = await RuleService.CountMatchesAsync(filter);
            // Checked again after the service call, since a newer edit may have started while it
            // ran.
            if (generation != _matchGeneration)
                return;

            _matchCount = count;
        }
        catch (Exception ex)
        {
            // A failure from a superseded call is dropped too, so it cannot overwrite a newer
            // count.
            if (generation != _matchGeneration)
                return;

            _matchCount = -1; // asked, could not say — distinct from "still asking"
            Logger.LogWarning(ex, "Could not count what the saved filter matches");
        }

        // Reached only by the current generation, which is the one that shows its answer.
        StateHasChanged();
    }

    /// <summary>
    /// The flag is cleared before OnClose so the dirty guard does not prompt as the parent closes
    /// the editor. Fields are not reset here; they reload on the next open.
    /// </summary>
    private async Task Cancel()
    {
        _dirty = false;
        await OnClose.InvokeAsync(false);
    }

    private async Task SaveAsync()
    {
        // Setting _saving disables Save through CanSave and changes the label to "Saving…" until
        // the finally block runs.
        _saving = true;
        _saveError = null;
        try
        {
            // The copy keeps only the settings that apply to the chosen type: for example, a View
            // saves empty sources, content types and title pattern, and a non-View saves a null
            // ViewFilter.
            var saved = Rule with
            {
                Name = _name.Trim(),
                RuleType = _ruleType,
                // Only a correlation rule keeps its template.
                CorrelationTemplate = _ruleType == "Correlation" ? _correlationTemplate : "",
                Category = _ruleType == "CategoryMark" && !string.IsNullOrWhiteSpace(_category)
                    ? _category.Trim()
                    : null,
                ApproverTargets = _ruleType == "ApprovalGate"
                    ? SplitCsv(_approverTargets)
                    : Array.Empty<string>(),
                ViewFilter = _ruleType == "View" ? BuildViewFilter() : null,
                Sources = _ruleType == "View" ? Array.Empty<string>() : SplitCsv(_sources),
                ContentTypes = _ruleType == "View" ? Array.Empty<string>() : SplitCsv(_contentTypes),
                TitlePattern = _ruleType == "View" ? "" : _titlePattern,
                Priority = _priority,
                Enabled = _enabled
            };

            // Update returns false when the rule is not found. The editor then stays open with the
            // message and the dirty flag unchanged, and finally still clears _saving.
            if (IsNew) await RuleService.CreateAsync(saved);
            else
            {
                var ok = await RuleService.UpdateAsync(saved);
                if (!ok)
                {
                    _saveError = "Rule not found — it may have been deleted.";
                    return;
                }
            }

            // Only a successful create or update clears the flag and closes the editor with true.
            _dirty = false;
            await OnClose.InvokeAsync(true);
        }
        catch (Exception ex)
        {
            // Any exception from the service is shown in the banner, and the editor stays open for
            // another try.
            _saveError = $"Save failed: {ex.Message}";
        }
        finally
        {
            _saving = false;
        }
    }

    private void RunTest()
    {
        // Tests the unsaved form values on a copy of Rule. Category and approvers are not copied;
        // the result banner reads those from the form instead.
        var withValues = Rule with
        {
            Name = _name,
            Sources = SplitCsv(_sources),
            ContentTypes = SplitCsv(_contentTypes),
            TitlePattern = _titlePattern,
            CorrelationTemplate = _correlationTemplate
        };
        // Test is called synchronously, and the banner shows its result on the render that follows
        // the click.
        _testResult = RuleService.Test(withValues, _sampleTitle);
    }

    /// <summary>
    /// Splits on commas, trims each entry and drops empty ones. For example, " github, ,jira "
    /// gives ["github", "jira"]; a blank or null input gives an empty list.
    /// </summary>
    private static List<string> SplitCsv(string? s) =>
        string.IsNullOrWhiteSpace(s)
            ? new List<string>()
            : s.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// The folder as a filter: the kept dimensions from the loaded filter, the chosen rows and the
    /// expression as written.
    /// </summary>
    private UiInboxViewFilter BuildViewFilter() => new()
    {
        // A kept dimension is read from the filter that was loaded; any other is left empty.
        Status = Kept("Status") ? _loadedFilter?.Status : null,
        Priority = Kept("Priority") ? _loadedFilter?.Priority : null,
        ContentType = Kept("ContentType") ? _loadedFilter?.ContentType : null,
        CanonicalTag = Kept("CanonicalTag") ? _loadedFilter?.CanonicalTag : null,
        Rows = _viewRows,
        LatestPerThread = _viewRows != "Aggregates" && _viewLatestPerThread,
        // The whole of what the filter says, exactly as the field has it.
        Expression = string.IsNullOrWhiteSpace(_viewExpression) ? null : _viewExpression.Trim()
    };

    /// <summary>
    /// Whether a dimension of the loaded filter is kept because the expression cannot say it.
    /// </summary>
    private bool Kept(string dimension) => _keptDimensions.Contains(dimension, StringComparer.Ordinal);

    /// <summary>
    /// What an empty folder most likely means, when there is a specific answer to give.
    /// </summary>
    private string EmptyFolderHint()
    {
        // For example, with content type "jira" and the suggestion "jira.issue": no suggestion
        // equals "jira", so the first two checks fail. The third finds "jira.issue" starting with
        // "jira." and returns the hint about adding a dot.
        var contentType = ContentTypeInCondition();
        var type = _contentTypeSuggestions.FirstOrDefault(t =>
            string.Equals(t.Value, contentType, StringComparison.OrdinalIgnoreCase));

        // The content type is looked up in the catalog case-insensitively. A type found only on
        // activity, in a folder that lists things, explains the empty result.
        if (_viewRows == "Aggregates" && type is { OnEvents: true, OnAggregates: false })
            return " — every item of this type is a timeline entry, and this folder is set to list things. Try listing activity.";

        // The opposite case: a type found only on things, in a folder that lists activity.
        if (_viewRows != "Aggregates" && type is { OnAggregates: true, OnEvents: false })
            return " — every item of this type is a thing, and this folder is set to list activity.";

        // "jira" matches nothing, because nothing is of a type called jira — the types under it are.
        if (!string.IsNullOrWhiteSpace(contentType)
            && !contentType.EndsWith('.')
            && _contentTypeSuggestions.Any(t => t.Value.StartsWith(contentType + ".", StringComparison.OrdinalIgnoreCase)))
        {
            return $" — there are types under {contentType}. Add a dot to match all of them.";
        }

        // No specific reason was found, so the warning stands alone.
        return string.Empty;
    }

    /// <summary>
    /// Whether the folder lists things rather than activity.
    /// </summary>
    private bool OverAggregates => _viewRows == "Aggregates";

    /// <summary>
    /// The content type the conditions filter to, if any.
    /// </summary>
    private string? ContentTypeInCondition() =>
        _conditionRows
            .Where(r => string.Equals(r.Path, "content_type", StringComparison.Ordinal)
                && r.Operator is "==" or "StartsWith")
            .Select(r => r.Value)
            .FirstOrDefault() ?? InboxCondition.ScopeFor(_conditionRows, _fields);

    /// <summary>
    /// Blank or null input becomes null; anything else is returned trimmed.
    /// </summary>
    private static string? NullIfBlank(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
