/*
 * Renders an admin page that lists inbox routing rules and the categories stamped on inbox items,
 * with actions to create, edit or delete rules, clear a category, or back-fill categories.
 * BuildRenderTree builds the markup by hand and delegates to helper Render methods, each owning a
 * fixed block of sequence numbers so the render-tree diff can match frames between renders. All
 * data comes from IUiInboxRuleService through LoadAsync, which refills the rule and category lists
 * and is rerun after each change that succeeds. Page state lives in private fields read on every
 * render: loading and error flags, the editor's open/new/rule triple, and the recompute and clear
 * messages. Destructive actions go through a ConfirmDialog captured by reference, whose callback
 * performs the service call.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Administration: inbox routing rules. Rules correlate, classify, or gate
/// inbound work items; lower priority numbers run first.
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/inbox-rules")]
[InboxRules.InteractiveServerRenderModeAttribute]
public class InboxRules : ComponentBase
{
    /// <summary>
    /// Set by the reference capture at the end of BuildRenderTree, so it is null before the first
    /// render; the confirm handlers use the null-forgiving operator because they can only fire from
    /// buttons that exist after that render.
    /// </summary>
    private ConfirmDialog? _confirm;
    /// <summary>
    /// Starts true so the first render, before OnInitializedAsync finishes, shows the loading
    /// skeleton instead of the empty-state message.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Shared by load, clear and delete failures and shown in one card; LoadAsync resets it to null
    /// at its start, so a later successful reload hides an earlier message.
    /// </summary>
    private string? _error;
    private List<UiInboxRule> _rules = [];

    // Editor state.
    private bool _editorOpen;
    /// <summary>
    /// Passed to InboxRuleEditor on every render; OpenCreate replaces it with a fresh rule and
    /// OpenEdit with the clicked row's rule.
    /// </summary>
    private UiInboxRule _editorRule = new();
    private bool _editorIsNew;

    // Categories currently stamped on inbox items.
    private List<UiCategoryUsage> _categories = [];

    // Recompute-categories state.
    private bool _recomputing;
    /// <summary>
    /// A non-null value makes the banner under the intro appear, and _recomputeOk picks that
    /// banner's styling and icon.
    /// </summary>
    private string? _recomputeMessage;
    private bool _recomputeOk;
    /// <summary>
    /// Only set after a clear and never reset on this page, so it stays under the categories list,
    /// but only while that card is shown.
    /// </summary>
    private string? _clearMessage;

    /// <summary>
    /// Used only to log load failures at debug level; the same message also goes to the error card.
    /// </summary>
    [Inject]
    private ILogger<InboxRules> Logger { get; set; } = default!;

    /// <summary>
    /// The only source of data and changes for this page: listing rules, category usage, clear,
    /// recompute and delete.
    /// </summary>
    [Inject]
    private IUiInboxRuleService RuleService { get; set; } = default!;

    /// <summary>
    /// Children appear in this order: page title, page bar, the page-body div (intro, recompute
    /// banner, error card, then skeleton, empty state or rule table), the categories card, the
    /// editor and the confirm dialog. Sequence numbers climb through the file and each helper keeps
    /// its own range, so conditional blocks never share numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(b => b.AddContent(2, "Inbox rules")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenComponent<PageBar>(4);
        builder.AddComponentParameter(5, "Title", "Inbox Rules");
        builder.AddComponentParameter(6, "Crumb", "Administration");
        builder.AddAttribute(7, "Meta", (RenderFragment)(b => b.AddMarkupContent(8,
            "<span>Inbox routing rules — correlate, categorise, or gate approval; lower priority runs first</span>")));
        // The method group becomes a RenderFragment; RenderActions uses numbers 10 to 27, which
        // fill the gap before 28.
        builder.AddAttribute(9, "Actions", (RenderFragment)RenderActions);
        builder.CloseComponent();
        builder.AddMarkupContent(28, "\n");

        builder.OpenElement(29, "div");
        builder.AddAttribute(30, "class", "page-body");
        RenderIntro(builder);

        if (_recomputeMessage != null)
        {
            RenderRecomputeBanner(builder);
        }

        if (_error != null)
        {
            builder.OpenElement(51, "div");
            builder.AddAttribute(52, "class", "card");
            builder.AddAttribute(53, "style", "padding:14px;margin-bottom:16px;color:var(--danger-text)");
            builder.AddContent(54, _error);
            builder.CloseElement();
        }

        if (_loading)
        {
            builder.AddMarkupContent(55, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
        }
        else if (_rules.Count == 0)
        {
            RenderEmptyState(builder);
        }
        else
        {
            RenderRuleTable(builder);
        }
        // Closes page-body, so the categories card below sits outside it.
        builder.CloseElement();

        // The whole categories card is left out when no item has a category, which also hides any
        // clear message.
        if (_categories.Count > 0)
        {
            RenderCategories(builder);
        }

        // The editor is always in the tree; Open decides whether it shows, and OnClose reports
        // whether a save happened.
        builder.OpenComponent<InboxRuleEditor>(168);
        builder.AddComponentParameter(169, "Open", _editorOpen);
        builder.AddComponentParameter(170, "Rule", _editorRule);
        builder.AddComponentParameter(171, "IsNew", _editorIsNew);
        builder.AddComponentParameter(172, "OnClose", EventCallback.Factory.Create<bool>(this, OnEditorClose));
        builder.CloseComponent();
        builder.AddMarkupContent(173, "\n\n");

        builder.OpenComponent<ConfirmDialog>(174);
        builder.AddComponentReferenceCapture(175, value => _confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits a GfIcon using three consecutive sequence numbers, so callers leave a gap of three:
    /// RenderActions passes 15 and resumes at 18.
    /// </summary>
    private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name, int size)
    {
        builder.OpenComponent<GfIcon>(sequence);
        builder.AddComponentParameter(sequence + 1, "Name", name);
        builder.AddComponentParameter(sequence + 2, "Size", size);
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "btn");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RecomputeAsync));
        // Disabled while a recompute is running, which blocks a second click until it ends; the
        // label below changes with it.
        builder.AddAttribute(13, "disabled", _recomputing);
        builder.AddAttribute(14, "title", "Re-apply CategoryMark rules to existing items that have no category");
        RenderIcon(builder, 15, "refresh", 13);
        builder.AddContent(18, " ");
        builder.AddContent(19, _recomputing ? "Recomputing…" : "Recompute categories");
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "btn accent");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
        RenderIcon(builder, 24, "plus", 13);
        builder.AddContent(27, " New rule");
        builder.CloseElement();
    }

    private static void RenderIntro(RenderTreeBuilder builder)
    {
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "banner mb-16");
        builder.OpenElement(33, "span");
        builder.AddAttribute(34, "class", "icon");
        RenderIcon(builder, 35, "bolt", 13);
        builder.CloseElement();
        builder.AddMarkupContent(38, "\n        ");
        builder.AddMarkupContent(39,
            "<div>\n            Lower priority numbers run first. Each rule matches on a title regex (with named captures like\n" +
            "            <code>(?&lt;key&gt;[A-Z]+-\\d+)</code>) and acts by <b>type</b>:\n" +
            "            <b>Correlation</b> stamps a CorrelationId (plugin-set ids always win);\n" +
            "            <b>CategoryMark</b> stamps a Category on items that have none (use “Recompute categories” to back-fill existing items);\n" +
            "            <b>ApprovalGate</b> requires a privileged approver to Complete/Reject matching items.\n        </div>");
        builder.CloseElement();
    }

    private void RenderRecomputeBanner(RenderTreeBuilder builder)
    {
        builder.OpenElement(40, "div");
        // Appends success or danger to the banner class, depending on how the last recompute
        // ended.
        builder.AddAttribute(41, "class", "banner " + (_recomputeOk ? "success" : "danger"));
        builder.AddAttribute(42, "style", "margin-bottom:16px");
        builder.OpenElement(43, "span");
        builder.AddAttribute(44, "class", "icon");
        RenderIcon(builder, 45, _recomputeOk ? "check" : "alert", 13);
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n            ");
        builder.OpenElement(49, "div");
        builder.AddContent(50, _recomputeMessage);
        builder.CloseElement();
        builder.CloseElement();
    }

    private static void RenderEmptyState(RenderTreeBuilder builder)
    {
        builder.OpenComponent<GfEmptyState>(56);
        builder.AddComponentParameter(57, "Icon", "inbox");
        builder.AddComponentParameter(58, "Message", "No rules configured yet.");
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(b => b.AddMarkupContent(60,
            "<div class=\"fs-11\">\n                Click \"New rule\" to create one — e.g. link GitHub PRs that reference a\n" +
            "                Jira key by extracting <code>(?&lt;key&gt;[A-Z]+-\\d+)</code> and templating <code>activity:jira:{key}</code>.\n            </div>")));
        builder.CloseComponent();
    }

    private void RenderRuleTable(RenderTreeBuilder builder)
    {
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "card p-0");
        builder.OpenElement(63, "table");
        builder.AddAttribute(64, "class", "table");
        builder.AddMarkupContent(65,
            "<thead><tr><th style=\"width:50px\">#</th>\n                        <th class=\"w-150\">Name</th>\n" +
            "                        <th class=\"w-110\">Type</th>\n                        <th class=\"w-140\">Filter</th>\n" +
            "                        <th>Pattern → action</th>\n                        <th class=\"w-80\">Status</th>\n" +
            "                        <th class=\"w-90\"></th></tr></thead>\n                ");
        builder.OpenElement(66, "tbody");
        // Rows render in the order ListAsync returned them; this page does no sorting by priority.
        foreach (var rule in _rules)
        {
            RenderRuleRow(builder, rule);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderRuleRow(RenderTreeBuilder builder, UiInboxRule rule)
    {
        builder.OpenElement(67, "tr");

        builder.OpenElement(68, "td");
        builder.AddAttribute(69, "class", "mono");
        builder.AddContent(70, rule.Priority);
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n                            ");

        builder.OpenElement(72, "td");
        builder.AddAttribute(73, "style", "font-weight:500");
        builder.AddContent(74, rule.Name);
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n                            ");

        builder.OpenElement(76, "td");
        builder.OpenElement(77, "span");
        builder.AddAttribute(78, "class", "chip " + RuleTypeChip(rule.RuleType));
        builder.AddAttribute(79, "style", "font-size:10px");
        builder.AddContent(80, rule.RuleType);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(81, "\n                            ");

        builder.OpenElement(82, "td");
        // Shows "any" only when both the source and content-type lists are empty; otherwise each
        // non-empty list gets its own line joined by commas, so sources [a, b] give "src: a,b".
        if (rule.Sources.Count == 0 && rule.ContentTypes.Count == 0)
        {
            builder.AddMarkupContent(83, "<span class=\"muted\">any</span>");
        }
        else
        {
            if (rule.Sources.Count > 0)
            {
                builder.OpenElement(84, "div");
                builder.AddAttribute(85, "class", "mono fs-11");
                builder.AddContent(86, "src: ");
                builder.AddContent(87, string.Join(",", rule.Sources));
                builder.CloseElement();
            }
            if (rule.ContentTypes.Count > 0)
            {
                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "class", "mono fs-11");
                builder.AddContent(90, "type: ");
                builder.AddContent(91, string.Join(",", rule.ContentTypes));
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n                            ");

        builder.OpenElement(93, "td");
        builder.OpenElement(94, "code");
        builder.AddAttribute(95, "class", "fs-11");
        builder.AddContent(96, rule.TitlePattern);
        builder.CloseElement();
        builder.AddMarkupContent(97, "\n                                ");
        // The icon takes 98 to 100, which is why RenderRuleAction starts at 101 and this cell's
        // trailing markup uses 119.
        RenderIcon(builder, 98, "chevR", 10);
        RenderRuleAction(builder, rule);
        builder.CloseElement();
        builder.AddMarkupContent(119, "\n                            ");

        builder.OpenElement(120, "td");
        builder.OpenElement(121, "span");
        builder.AddAttribute(122, "class", "chip " + (rule.Enabled ? "success" : ""));
        builder.AddContent(123, rule.Enabled ? "on" : "off");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(124, "\n                            ");

        builder.OpenElement(125, "td");
        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "row");
        builder.AddAttribute(128, "style", "gap:4px");
        builder.OpenElement(129, "button");
        builder.AddAttribute(130, "class", "btn btn-sm btn-icon ghost");
        // The lambda captures this iteration's rule, so each row's buttons edit or delete their
        // own rule.
        builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(rule)));
        builder.AddAttribute(132, "title", "Edit");
        RenderIcon(builder, 133, "settings", 12);
        builder.CloseElement();
        builder.AddMarkupContent(136, "\n                                    ");
        builder.OpenElement(137, "button");
        builder.AddAttribute(138, "class", "btn btn-sm btn-icon ghost danger");
        builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(rule)));
        builder.AddAttribute(140, "title", "Delete");
        RenderIcon(builder, 141, "x", 12);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Picks the text after the arrow by rule type: the category for CategoryMark, the approver
    /// list for ApprovalGate, the filter summary for View, and the correlation template for every
    /// other value, Correlation and unknown types included.
    /// </summary>
    private static void RenderRuleAction(RenderTreeBuilder builder, UiInboxRule rule)
    {
        switch (rule.RuleType)
        {
            case "CategoryMark":
                builder.OpenElement(101, "span");
                builder.AddAttribute(102, "class", "fs-11");
                builder.AddContent(103, "category: ");
                builder.OpenElement(104, "code");
                // A null or whitespace-only category renders as a dash rather than empty code.
                builder.AddContent(105, string.IsNullOrWhiteSpace(rule.Category) ? "—" : rule.Category);
                builder.CloseElement();
                builder.CloseElement();
                break;
            case "ApprovalGate":
                builder.OpenElement(106, "span");
                builder.AddAttribute(107, "class", "fs-11");
                builder.AddContent(108, "approvers: ");
                builder.OpenElement(109, "code");
                // An empty approver list shows the fail-closed label instead of nothing; several
                // approvers are joined with a comma and a space.
                builder.AddContent(110, rule.ApproverTargets.Count == 0
                    ? "(none — fail-closed)"
                    : string.Join(", ", rule.ApproverTargets));
                builder.CloseElement();
                builder.CloseElement();
                break;
            case "View":
                builder.OpenElement(111, "span");
                builder.AddAttribute(112, "class", "fs-11");
                builder.AddContent(113, "filter: ");
                builder.OpenElement(114, "code");
                builder.AddContent(115, ViewFilterSummary(rule.ViewFilter));
                builder.CloseElement();
                builder.CloseElement();
                break;
            default:
                builder.OpenElement(116, "code");
                builder.AddAttribute(117, "class", "fs-11");
                builder.AddContent(118, string.IsNullOrWhiteSpace(rule.CorrelationTemplate) ? "—" : rule.CorrelationTemplate);
                builder.CloseElement();
                break;
        }
    }

    private void RenderCategories(RenderTreeBuilder builder)
    {
        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "card");
        builder.AddAttribute(146, "style", "margin-top:16px");
        builder.AddMarkupContent(147, "<div class=\"section\">Categories in use</div>");
        foreach (var usage in _categories)
        {
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "field");
            builder.OpenElement(150, "span");
            builder.AddAttribute(151, "class", "field-k");
            builder.OpenElement(152, "code");
            builder.AddContent(153, usage.Category);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n                ");
            builder.OpenElement(155, "span");
            builder.AddContent(156, usage.Rows);
            builder.AddContent(157, " item");
            // Adds the plural ending for every count but one: 1 gives "1 item", while 0 and 3 give
            // "0 items" and "3 items".
            builder.AddContent(158, usage.Rows == 1 ? "" : "s");
            builder.AddMarkupContent(159, "\n                    ");
            builder.OpenElement(160, "button");
            builder.AddAttribute(161, "class", "btn btn-sm ghost danger");
            builder.AddAttribute(162, "style", "margin-left:12px");
            // Captures this iteration's usage, so each Clear button targets its own category.
            builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmClear(usage)));
            builder.AddMarkupContent(164, "\n                        Clear\n                    ");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        if (_clearMessage != null)
        {
            builder.OpenElement(165, "div");
            builder.AddAttribute(166, "style", "font-size:11px;margin-top:8px;color:var(--text-3)");
            builder.AddContent(167, _clearMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void ConfirmClear(UiCategoryUsage usage)
    {
        // Nothing is removed until the user confirms; the callback then clears the category,
        // stores the count the service reports and reloads, so the card updates or drops that
        // entry.
        _confirm!.Show(
            $"Clear category '{usage.Category}'",
            $"Removes it from {usage.Rows} inbox item{(usage.Rows == 1 ? "" : "s")}. " +
            $"The items themselves are untouched. This cannot be undone.",
            "Clear", async _ =>
            {
                try
                {
                    // The service returns how many items actually lost the category. This can
                    // differ from usage.Rows shown in the prompt if items changed between load
                    // and confirm.
                    var cleared = await RuleService.ClearCategoryAsync(usage.Category);
                    _clearMessage = $"Cleared '{usage.Category}' from {cleared} item(s).";
                    await LoadAsync();
                }
                catch (Exception ex)
                {
                    // On failure the lists stay as they were loaded, and the message goes to the
                    // shared error card.
                    _error = "Clear failed: " + ex.Message;
                }
            });
    }

    /// <summary>Compact description of a view filter for the rules list.</summary>
    private static string ViewFilterSummary(UiInboxViewFilter? f) => f?.Describe() ?? "all";

    /// <summary>Colour chip class per rule type.</summary>
    private static string RuleTypeChip(string ruleType) => ruleType switch
    {
        "ApprovalGate" => "warn",
        "CategoryMark" => "accent",
        "View" => "info",
        _ => "",
    };

    /// <summary>
    /// Runs the first load; until it completes, _loading keeps its initial true.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// Invoked through an EventCallback from the toolbar button, so the page re-renders at the
    /// first await, showing the disabled "Recomputing…" state, and again when the method finishes.
    /// </summary>
    private async Task RecomputeAsync()
    {
        _recomputing = true;
        // Clearing the old message first hides the previous banner while the new run is in
        // progress.
        _recomputeMessage = null;
        try
        {
            var affected = await RuleService.RecomputeAsync();
            _recomputeOk = true;
            _recomputeMessage = $"Recompute complete — stamped a category on {affected} item(s).";
            // LoadAsync catches its own errors, so a failed reload shows in the error card while
            // the banner still reports a successful recompute.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _recomputeOk = false;
            _recomputeMessage = "Recompute failed: " + ex.Message;
        }
        finally
        {
            // Runs after success and failure alike, so the button is always re-enabled.
            _recomputing = false;
        }
    }

    /// <summary>
    /// Fetches rules first, then categories in use, one after the other. If the categories call
    /// fails, the new rules are kept, the previous categories remain, and the message goes to the
    /// error card.
    /// </summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        try
        {
            var rules = await RuleService.ListAsync();
            _rules = rules.ToList();
            var cats = await RuleService.CategoriesInUseAsync();
            _categories = cats.ToList();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
            Logger.LogDebug(ex, "Inbox rule list failed");
        }
        finally
        {
            _loading = false;
            // Forces a re-render after the awaits, so every caller, including the confirm-dialog
            // callbacks, shows the refreshed lists and flags.
            StateHasChanged();
        }
    }

    private void OpenCreate()
    {
        // New rules start enabled at priority 100; any rule with a lower number runs ahead of it.
        _editorRule = new UiInboxRule { Priority = 100, Enabled = true };
        _editorIsNew = true;
        _editorOpen = true;
    }

    private void OpenEdit(UiInboxRule rule)
    {
        // Hands the row's own rule to the editor rather than a fresh one and marks the session as
        // an edit.
        _editorRule = rule;
        _editorIsNew = false;
        _editorOpen = true;
    }

    private async Task OnEditorClose(bool saved)
    {
        // Closing always hides the editor; the lists reload only when the editor reports a save,
        // so cancelling makes no service call.
        _editorOpen = false;
        if (saved)
        {
            await LoadAsync();
        }
    }

    private void ConfirmDelete(UiInboxRule rule)
    {
        _confirm!.Show(
            $"Delete rule '{rule.Name}'",
            "New inbox items stop matching this rule immediately; correlations and categories already stamped on items are kept. This cannot be undone.",
            "Delete", async _ =>
            {
                try
                {
                    // A false result means no rule with that id was found, which is reported as an
                    // error instead of reloading.
                    var removed = await RuleService.DeleteAsync(rule.Id);
                    if (removed)
                    {
                        await LoadAsync();
                    }
                    else
                    {
                        _error = "Rule not found — it may have already been deleted.";
                    }
                }
                catch (Exception ex)
                {
                    _error = "Delete failed: " + ex.Message;
                }
                // Re-renders after either outcome so the error card or the reloaded list appears;
                // on success LoadAsync has already asked for a render as well.
                StateHasChanged();
            });
    }

    /// <summary>
    /// Nested attribute applied to the page class that selects interactive server rendering, so the
    /// page's event handlers run on the server.
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
