/*
 * Renders an admin page that lists plugin consent rules and lets the user filter, add and remove
 * them. OnInitializedAsync loads the rules, plugin names and operations from the injected consent
 * service into fields that BuildRenderTree reads. FilteredRules works out the visible rows from
 * _rules and the two filter fields on every render. The add dialog shows while _showAddDialog is
 * true; its inputs bind to the _new fields, and AddRule sends them and reloads the list. Removal
 * goes through the captured ConfirmDialog, whose callback deletes the rule and reloads. Every
 * service failure is stored in _error, which replaces the page body with a message.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Both attributes apply, so a caller must be signed in and hold either the admin or the
/// ValraVan-admin role.
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/consent")]
public class ConsentRules : ComponentBase
{
    /// <summary>
    /// The integer passed to each builder call is a sequence number that Blazor uses to diff one
    /// render against the next. Each number must stay tied to its position in this method. Loop
    /// bodies reuse the same numbers on every pass, which is how Blazor matches repeated rows.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Consent Rules")));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n\r\n");

        // Exceptions thrown while rendering the child content are caught here, and ErrorContent is
        // shown in place of the page body. _error only covers failures that the handlers below
        // catch themselves.
        __builder.OpenComponent<ErrorBoundary>(4);
        __builder.AddAttribute(5, "ChildContent", (RenderFragment)(body =>
        {
            body.OpenComponent<PageBar>(6);
            body.AddComponentParameter(7, "Title", "Consent Rules");
            body.AddComponentParameter(8, "Crumb", "Administration");
            body.AddAttribute(9, "Meta", (RenderFragment)(meta =>
                meta.AddMarkupContent(10, "<span>Plugin operation consent levels — System rules are read-only; Admin and User rules can be revoked.</span>")));
            body.AddAttribute(11, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenElement(12, "button");
                actions.AddAttribute(13, "class", "btn accent");
                // Opening the dialog reuses the plugin and operation lists that were loaded at
                // startup or by the last plugin change. It does not reload them.
                actions.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAddDialog = true));
                actions.OpenComponent<GfIcon>(15);
                actions.AddComponentParameter(16, "Name", "plus");
                actions.AddComponentParameter(17, "Size", 13);
                actions.CloseComponent();
                actions.AddContent(18, " Add rule");
                actions.CloseElement();
            }));
            body.CloseComponent();
            body.AddMarkupContent(19, "\r\n        ");

            body.OpenElement(20, "div");
            body.AddAttribute(21, "class", "page-body");
            // _loading starts true, so the first render, which happens before the service calls
            // finish, shows the skeleton. OnInitializedAsync's finally block clears the flag
            // whether loading succeeds or fails.
            if (_loading)
            {
                body.AddMarkupContent(22, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
            }
            else if (_error != null)
            {
                body.OpenElement(23, "div");
                body.AddAttribute(24, "class", "card");
                body.AddAttribute(25, "style", "padding:14px;color:var(--danger-text)");
                body.AddContent(26, _error);
                body.CloseElement();
            }
            else
            {
                // Filter bar
                body.OpenElement(27, "div");
                body.AddAttribute(28, "class", "card");
                body.AddAttribute(29, "style", "padding:12px;margin-bottom:16px;display:flex;gap:8px;align-items:center");
                body.OpenElement(30, "div");
                body.AddAttribute(31, "class", "input-icon");
                body.AddAttribute(32, "style", "flex:1;max-width:320px");
                body.OpenComponent<GfIcon>(33);
                body.AddComponentParameter(34, "Name", "search");
                body.AddComponentParameter(35, "Size", 13);
                body.CloseComponent();
                body.AddMarkupContent(36, "\r\n                        ");
                body.OpenElement(37, "input");
                body.AddAttribute(38, "class", "input");
                body.AddAttribute(39, "placeholder", "Filter by plugin…");
                body.AddAttribute(40, "value", BindConverter.FormatValue(_filterPlugin));
                // Binding on oninput rather than onchange updates _filterPlugin on every
                // keystroke, so the table narrows while the user types.
                body.AddAttribute(41, "oninput", EventCallback.Factory.CreateBinder(this, value => _filterPlugin = value, _filterPlugin));
                body.SetUpdatesAttributeName("value");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(42, "\r\n                    ");
                body.OpenElement(43, "select");
                body.AddAttribute(44, "class", "input select w-180");
                body.AddAttribute(45, "value", BindConverter.FormatValue(_filterSource));
                // _filterSource starts empty, which FilteredRules treats as no source filter. The
                // option values System, Admin and User are compared with the enum's ToString()
                // name, so they must match the member names exactly.
                body.AddAttribute(46, "onchange", EventCallback.Factory.CreateBinder(this, value => _filterSource = value, _filterSource));
                body.SetUpdatesAttributeName("value");
                body.OpenElement(47, "option");
                body.AddAttribute(48, "value");
                body.AddContent(49, "All sources");
                body.CloseElement();
                body.AddMarkupContent(50, "\r\n                        ");
                body.OpenElement(51, "option");
                body.AddAttribute(52, "value", "System");
                body.AddContent(53, "System");
                body.CloseElement();
                body.AddMarkupContent(54, "\r\n                        ");
                body.OpenElement(55, "option");
                body.AddAttribute(56, "value", "Admin");
                body.AddContent(57, "Admin");
                body.CloseElement();
                body.AddMarkupContent(58, "\r\n                        ");
                body.OpenElement(59, "option");
                body.AddAttribute(60, "value", "User");
                body.AddContent(61, "User");
                body.CloseElement();
                body.CloseElement();
                body.AddMarkupContent(62, "\r\n                    <div class=\"spacer\"></div>\r\n                    ");
                body.OpenElement(63, "span");
                body.AddAttribute(64, "class", "mono dim fs-11");
                // FilteredRules is a deferred query, so each Count() call and the later Any() and
                // foreach re-run the filters over _rules. With 1 match this reads "1 rule"; with 0
                // or 3 matches it reads "0 rules" or "3 rules".
                body.AddContent(65, FilteredRules.Count());
                body.AddContent(66, " rule");
                body.AddContent(67, FilteredRules.Count() == 1 ? "" : "s");
                body.CloseElement();
                body.CloseElement();

                // Rules table
                body.OpenElement(68, "div");
                body.AddAttribute(69, "class", "card p-0");
                body.OpenElement(70, "table");
                body.AddAttribute(71, "class", "table");
                // This header defines seven columns. The empty-state row's colspan of 7 and the
                // seven cells written per rule below must stay in step with it.
                body.AddMarkupContent(72, "<thead><tr><th class=\"w-130\">Plugin</th>\r\n                                <th class=\"w-130\">Capability</th>\r\n                                <th>Operation</th>\r\n                                <th class=\"w-130\">Level</th>\r\n                                <th class=\"w-110\">Source</th>\r\n                                <th class=\"w-120\">Expires</th>\r\n                                <th style=\"width:44px\"></th></tr></thead>\r\n                        ");
                body.OpenElement(73, "tbody");
                if (!FilteredRules.Any())
                {
                    body.OpenElement(74, "tr");
                    body.OpenElement(75, "td");
                    body.AddAttribute(76, "colspan", "7");
                    body.OpenComponent<GfEmptyState>(77);
                    body.AddComponentParameter(78, "Icon", "shield");
                    body.AddComponentParameter(79, "Message", "No consent rules match the filter.");
                    body.AddComponentParameter(80, "Style", "padding:32px");
                    body.CloseComponent();
                    body.CloseElement();
                    body.CloseElement();
                }
                foreach (var rule in FilteredRules)
                {
                    body.OpenElement(81, "tr");
                    body.OpenElement(82, "td");
                    body.AddAttribute(83, "class", "mono");
                    body.AddAttribute(84, "style", "font-weight:500");
                    // A null PluginName, Capability or OperationDisplay means the rule applies to
                    // every value of that field, so it is shown as "∗ all".
                    body.AddContent(85, rule.PluginName ?? "∗ all");
                    body.CloseElement();
                    body.AddMarkupContent(86, "\r\n                                    ");
                    body.OpenElement(87, "td");
                    body.AddAttribute(88, "class", "mono dim");
                    body.AddContent(89, rule.Capability ?? "∗ all");
                    body.CloseElement();
                    body.AddMarkupContent(90, "\r\n                                    ");
                    body.OpenElement(91, "td");
                    body.AddAttribute(92, "class", "mono");
                    body.AddContent(93, rule.OperationDisplay ?? "∗ all");
                    body.CloseElement();
                    body.AddMarkupContent(94, "\r\n                                    ");
                    body.OpenElement(95, "td");
                    body.OpenElement(96, "span");
                    // LevelChip adds the colour class for the level. An unmapped level leaves just
                    // the plain "chip " class.
                    body.AddAttribute(97, "class", "chip " + LevelChip(rule.Level));
                    body.AddMarkupContent(98, "<span class=\"chip-dot\"></span>");
                    body.AddContent(99, rule.Level);
                    body.CloseElement();
                    body.CloseElement();
                    body.AddMarkupContent(100, "\r\n                                    ");
                    body.OpenElement(101, "td");
                    body.OpenElement(102, "span");
                    body.AddAttribute(103, "class", "chip " + SourceChip(rule.Source));
                    body.AddContent(104, rule.Source);
                    body.CloseElement();
                    body.CloseElement();
                    body.AddMarkupContent(105, "\r\n                                    ");
                    body.OpenElement(106, "td");
                    body.AddAttribute(107, "class", "mono dim");
                    // The "g" format uses the current culture's short date and short time. Rules
                    // without an expiry show a dash.
                    body.AddContent(108, rule.ExpiresAt.HasValue ? rule.ExpiresAt.Value.ToString("g") : "—");
                    body.CloseElement();
                    body.AddMarkupContent(109, "\r\n                                    ");
                    body.OpenElement(110, "td");
                    // System rules get no remove button, which matches the read-only note in the
                    // page bar. Admin and User rows can be removed.
                    if (rule.Source != UiConsentRuleSource.System)
                    {
                        body.OpenElement(111, "button");
                        body.AddAttribute(112, "class", "btn btn-sm btn-icon ghost danger");
                        // The lambda captures this iteration's rule, so each row's button confirms
                        // removal of its own rule.
                        body.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmRemove(rule)));
                        body.AddAttribute(114, "title", "Remove rule");
                        body.OpenComponent<GfIcon>(115);
                        body.AddComponentParameter(116, "Name", "x");
                        body.AddComponentParameter(117, "Size", 12);
                        body.CloseComponent();
                        body.CloseElement();
                    }
                    body.CloseElement();
                    body.CloseElement();
                }
                body.CloseElement();
                body.CloseElement();
                body.CloseElement();
            }
            body.CloseElement();
        }));
        __builder.AddAttribute(118, "ErrorContent", (RenderFragment<Exception>)(ex => errorBody =>
        {
            errorBody.OpenElement(119, "div");
            errorBody.AddAttribute(120, "class", "card");
            errorBody.AddAttribute(121, "style", "padding:14px;margin:16px;color:var(--danger-text)");
            errorBody.AddMarkupContent(122, "\r\n            An error occurred loading this page.\r\n            ");
            errorBody.OpenElement(123, "button");
            errorBody.AddAttribute(124, "class", "btn btn-sm");
            // _errorBoundary is filled by the reference capture below after the first render, so
            // the null-conditional guards the case where it is not yet set. Recover clears the
            // error state so the child content renders again.
            errorBody.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _errorBoundary?.Recover()));
            errorBody.AddContent(126, "Retry");
            errorBody.CloseElement();
            errorBody.CloseElement();
        }));
        __builder.AddComponentReferenceCapture(127, value => _errorBoundary = (ErrorBoundary)value);
        __builder.CloseComponent();

        if (_showAddDialog)
        {
            __builder.OpenElement(128, "div");
            __builder.AddAttribute(129, "class", "modal-scrim");
            // A click on the backdrop closes the dialog without adding anything.
            __builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAddDialog = false));
            __builder.OpenElement(131, "div");
            __builder.AddAttribute(132, "class", "modal");
            // Stopping propagation on the inner panel keeps clicks inside the dialog from reaching
            // the scrim's onclick handler, which would otherwise close it.
            __builder.AddEventStopPropagationAttribute(133, "onclick", true);

            __builder.OpenElement(134, "div");
            __builder.AddAttribute(135, "class", "modal-hd");
            __builder.OpenComponent<GfIcon>(136);
            __builder.AddComponentParameter(137, "Name", "plus");
            __builder.AddComponentParameter(138, "Size", 13);
            __builder.CloseComponent();
            __builder.AddMarkupContent(139, "\r\n                ");
            __builder.AddMarkupContent(140, "<span class=\"modal-title\">Add consent rule</span>\r\n                <div class=\"spacer\"></div>\r\n                ");
            __builder.OpenElement(141, "button");
            __builder.AddAttribute(142, "class", "btn btn-sm btn-icon ghost");
            __builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAddDialog = false));
            __builder.OpenComponent<GfIcon>(144);
            __builder.AddComponentParameter(145, "Name", "x");
            __builder.AddComponentParameter(146, "Size", 12);
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(147, "\r\n            ");

            __builder.OpenElement(148, "div");
            __builder.AddAttribute(149, "class", "modal-bd");

            __builder.OpenElement(150, "div");
            __builder.AddMarkupContent(151, "<div class=\"uppercase-label mb-4\">Plugin</div>\r\n                    ");
            __builder.OpenElement(152, "select");
            __builder.AddAttribute(153, "class", "input select");
            __builder.AddAttribute(154, "value", BindConverter.FormatValue(_newPluginName));
            // The chosen plugin is stored before OnPluginChanged runs, because that method reads
            // _newPluginName to decide which operations to fetch.
            __builder.AddAttribute(155, "onchange", EventCallback.Factory.CreateBinder(this, async value =>
            {
                _newPluginName = value;
                await OnPluginChanged();
            }, _newPluginName));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(156, "option");
            // The "All plugins" option stands for a blank plugin name, which AddRule sends as
            // null.
            __builder.AddAttribute(157, "value");
            __builder.AddContent(158, "All plugins");
            __builder.CloseElement();
            foreach (var name in _pluginNames ?? Array.Empty<string>())
            {
                __builder.OpenElement(159, "option");
                __builder.AddAttribute(160, "value", name);
                __builder.AddContent(161, name);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(162, "\r\n                ");

            __builder.OpenElement(163, "div");
            __builder.AddMarkupContent(164, "<div class=\"uppercase-label mb-4\">Operation</div>\r\n                    ");
            __builder.OpenElement(165, "select");
            __builder.AddAttribute(166, "class", "input select");
            __builder.AddAttribute(167, "value", BindConverter.FormatValue(_newOperation));
            __builder.AddAttribute(168, "onchange", EventCallback.Factory.CreateBinder(this, value => _newOperation = value, _newOperation));
            __builder.SetUpdatesAttributeName("value");
            __builder.OpenElement(169, "option");
            __builder.AddAttribute(170, "value");
            __builder.AddContent(171, "All operations");
            __builder.CloseElement();
            foreach (var operation in _operations ?? Array.Empty<string>())
            {
                __builder.OpenElement(172, "option");
                __builder.AddAttribute(173, "value", operation);
                __builder.AddContent(174, operation);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(175, "\r\n                ");

            __builder.OpenElement(176, "div");
            __builder.AddMarkupContent(177, "<div class=\"uppercase-label mb-4\">Level</div>\r\n                    ");
            __builder.OpenElement(178, "div");
            __builder.AddAttribute(179, "class", "btn-group");
            __builder.AddAttribute(180, "style", "width:100%");
            // One button is drawn for each UiConsentLevel member, and the one equal to _newLevel
            // gets the "on" class. Because each foreach pass has its own lvl variable, every
            // button's lambda sets its own level rather than the last one in the loop.
            foreach (var lvl in Enum.GetValues<UiConsentLevel>())
            {
                __builder.OpenElement(181, "button");
                __builder.AddAttribute(182, "class", "btn flex-1 " + (_newLevel == lvl ? "on" : ""));
                __builder.AddAttribute(183, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _newLevel = lvl));
                __builder.AddContent(184, lvl);
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(185, "\r\n                ");

            __builder.OpenElement(186, "div");
            __builder.AddMarkupContent(187, "<div class=\"uppercase-label mb-4\">Expires (optional)</div>\r\n                    ");
            __builder.OpenElement(188, "input");
            __builder.AddAttribute(189, "class", "input");
            __builder.AddAttribute(190, "type", "date");
            // HTML date inputs exchange values as yyyy-MM-dd, so the invariant culture keeps
            // parsing independent of the user's locale. Because _newExpiresAt is nullable,
            // clearing the input binds it back to null.
            __builder.AddAttribute(191, "value", BindConverter.FormatValue(_newExpiresAt, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            __builder.AddAttribute(192, "onchange", EventCallback.Factory.CreateBinder(this, value => _newExpiresAt = value, _newExpiresAt, "yyyy-MM-dd", CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(193, "\r\n            ");

            __builder.OpenElement(194, "div");
            __builder.AddAttribute(195, "class", "modal-ft");
            __builder.OpenElement(196, "button");
            __builder.AddAttribute(197, "class", "btn");
            __builder.AddAttribute(198, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _showAddDialog = false));
            __builder.AddContent(199, "Cancel");
            __builder.CloseElement();
            __builder.AddMarkupContent(200, "\r\n                ");
            __builder.OpenElement(201, "button");
            __builder.AddAttribute(202, "class", "btn accent");
            // AddRule runs as an EventCallback on this component, so the page re-renders after it
            // finishes. That render closes the dialog on success or shows the error on failure.
            __builder.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddRule));
            __builder.OpenComponent<GfIcon>(204);
            __builder.AddComponentParameter(205, "Name", "plus");
            __builder.AddComponentParameter(206, "Size", 13);
            __builder.CloseComponent();
            __builder.AddContent(207, " Add");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The ConfirmDialog is always rendered so the reference capture can set _confirm, which
        // ConfirmRemove relies on.
        __builder.OpenComponent<ConfirmDialog>(208);
        __builder.AddComponentReferenceCapture(209, value => _confirm = (ConfirmDialog)value);
        __builder.CloseComponent();
    }

    /// <summary>
    /// The framework sets injected properties before OnInitializedAsync runs. The null! only
    /// silences the nullable warning for the gap before that.
    /// </summary>
    [Inject] private IUiConsentService ConsentService { get; set; } = null!;

    private ErrorBoundary? _errorBoundary;
    private ConfirmDialog? _confirm;

    private bool _loading = true;
    private string? _error;
    /// <summary>
    /// This holds the full, unfiltered rule list. It is replaced wholesale after each load, add or
    /// remove rather than edited in place.
    /// </summary>
    private List<UiConsentRule> _rules = new();

    // Filter controls
    private string _filterPlugin = "";
    private string _filterSource = "";

    // Add dialog controls
    private bool _showAddDialog;
    /// <summary>
    /// These dialog fields are not reset after a successful add, so reopening the dialog shows the
    /// last values entered.
    /// </summary>
    private string _newPluginName = "";
    private string _newOperation = "";
    /// <summary>
    /// New rules default to AllowOtp until another level button is chosen.
    /// </summary>
    private UiConsentLevel _newLevel = UiConsentLevel.AllowOtp;
    private DateTime? _newExpiresAt;
    private IReadOnlyList<string>? _pluginNames;
    private IReadOnlyList<string>? _operations;

    /// <summary>
    /// This builds the visible rows from _rules. An empty plugin filter keeps every rule; otherwise
    /// PluginName must contain the text case-insensitively, so "mail" matches "MailSender". A rule
    /// with a null PluginName is dropped whenever the plugin filter is non-empty. The source filter
    /// then keeps only rules whose Source name equals _filterSource exactly.
    /// </summary>
    private IEnumerable<UiConsentRule> FilteredRules =>
        _rules
            .Where(r => string.IsNullOrEmpty(_filterPlugin) || (r.PluginName?.Contains(_filterPlugin, StringComparison.OrdinalIgnoreCase) ?? false))
            .Where(r => string.IsNullOrEmpty(_filterSource) || r.Source.ToString() == _filterSource);

    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The three calls run one after another. If a later call fails, _rules may already
            // hold the loaded rules, but the error card is shown instead of the table.
            var rules = await ConsentService.ListAllAsync();
            _rules = rules.ToList();
            _pluginNames = await ConsentService.GetPluginNamesAsync();
            _operations = await ConsentService.GetOperationsAsync();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    private async Task OnPluginChanged()
    {
        // Clearing the operation first means a choice made for the previous plugin is not
        // submitted once the list changes to another plugin's operations.
        _newOperation = "";
        try
        {
            // A blank or whitespace-only plugin name is sent as null rather than as an empty
            // string.
            _operations = await ConsentService.GetOperationsAsync(
                string.IsNullOrWhiteSpace(_newPluginName) ? null : _newPluginName);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private async Task AddRule()
    {
        // Blank fields become null and other values are trimmed, so the "All plugins" and "All
        // operations" choices, whose value is empty, go out as null. The dialog has no capability
        // input, so the request carries no capability.
        var req = new UiAddConsentRuleRequest(
            PluginName: string.IsNullOrWhiteSpace(_newPluginName) ? null : _newPluginName.Trim(),
            Operation: string.IsNullOrWhiteSpace(_newOperation) ? null : _newOperation.Trim(),
            Level: _newLevel,
            ExpiresAt: _newExpiresAt);

        try
        {
            await ConsentService.AddRuleAsync(req);
        }
        catch (Exception ex)
        {
            // On a failed add the dialog stays open and the list is not reloaded.
            _error = ex.Message;
            return;
        }

        // The error is cleared and the dialog closed only after the add succeeds. The list is then
        // reloaded, and a failed reload sets _error again.
        _error = null;
        _showAddDialog = false;
        try
        {
            var rules = await ConsentService.ListAllAsync();
            _rules = rules.ToList();
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
    }

    private void ConfirmRemove(UiConsentRule rule)
    {
        // The _confirm! assumes the ConfirmDialog reference has been captured, which holds because
        // the remove buttons only exist after a render that also rendered the dialog. The
        // callback's argument is ignored. The removal passes the rule's PluginName, Capability,
        // OperationDisplay and Source as the key.
        _confirm!.Show(
            $"Remove {rule.Source} rule for '{rule.PluginName ?? "all plugins"}' / '{rule.OperationDisplay ?? "all operations"}'",
            "Matching operations revert to the next rule in the four-layer merge (System defaults if nothing else matches).",
            "Remove",
            async _ =>
            {
                try
                {
                    await ConsentService.RemoveRuleAsync(rule.PluginName, rule.Capability, rule.OperationDisplay, rule.Source);
                    var refreshed = await ConsentService.ListAllAsync();
                    _rules = refreshed.ToList();
                }
                catch (Exception ex)
                {
                    _error = ex.Message;
                }
                // The callback is run by the ConfirmDialog rather than by a handler on this page.
                // This explicit re-render is what makes the refreshed list or the error appear,
                // whether the removal succeeds or fails.
                StateHasChanged();
            });
    }

    /// <summary>
    /// This maps each level to the chip colour class used in the Level column. Any level not listed
    /// yields an empty class.
    /// </summary>
    private static string LevelChip(UiConsentLevel level) => level switch
    {
        UiConsentLevel.Allow => "success",
        UiConsentLevel.Ask => "warn",
        UiConsentLevel.AllowOtp => "info",
        UiConsentLevel.Block => "danger",
        _ => ""
    };

    /// <summary>
    /// System rules, and any other source not listed, get no extra class and so render as a plain
    /// chip.
    /// </summary>
    private static string SourceChip(UiConsentRuleSource source) => source switch
    {
        UiConsentRuleSource.Admin => "accent",
        UiConsentRuleSource.User => "line",
        _ => ""
    };
}
