/*
 * An admin page, built in code with a RenderTreeBuilder, that lists automation rules from the
 * injected rule service. It lets editable rules be created, edited and deleted, while read-only
 * platform rules can only be switched on or off. The list loads on initialization and reloads
 * after every save, toggle or delete. Edits work on copies: the chosen rule sits in _editing and
 * its actions in a separate _actions list, and every field change replaces them with record `with`
 * copies. Only SaveAsync merges the two and sends them to the service. Error strings returned by
 * the service appear in a banner, and exceptions are logged and replaced by fixed messages.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Pages
{
    /// <summary>
    /// The automation rules — "when an event matches, start a workflow — no rebuild, no deploy".
    /// </summary>
    /// <remarks>
    /// <para>
    /// Delete and the enable toggle of a platform rule both go through a <see cref="ConfirmDialog"/>.
    /// </para>
    /// </remarks>
    [Authorize]
	[Authorize(Roles = "admin,ValraVan-admin")]
	[Route("/admin/workflow/automation-rules")]
	[AutomationRules.InteractiveServerRenderMode]
	public class AutomationRules : ComponentBase
    {
        [Inject] private ILogger<AutomationRules> Logger { get; set; } = null!;
        [Inject] private IUiAutomationRuleService Rules { get; set; } = null!;

        /// <summary>
        /// The loaded rules, which the table renders in order. It starts empty and is replaced only
        /// by a successful list call, so a failed reload leaves the previous rows visible.
        /// </summary>
        private IReadOnlyList<UiAutomationRule> _rules = Array.Empty<UiAutomationRule>();

        private UiAutomationRule? _editing;                       // null = not editing; non-null = the form
        /// <summary>
        /// Kept apart from _editing.Actions so that adding, removing or changing actions never
        /// touches the rule shown in the table. SaveAsync folds this list back into the rule it
        /// sends.
        /// </summary>
        private List<UiAutomationAction> _actions
            = new List<UiAutomationAction>();   // draft
        /// <summary>
        /// Starts true so the first render shows the loading text instead of the empty-state banner
        /// while OnInitializedAsync is still waiting on the service.
        /// </summary>
        private bool _loading = true;
        /// <summary>
        /// True while a save is pending. It disables the Save button and the platform toggle
        /// buttons, and it switches the Save label.
        /// </summary>
        private bool _saving;
        /// <summary>
        /// Chooses the editor heading and whether the rule id can be typed. OpenCreate sets it and
        /// OpenEdit clears it.
        /// </summary>
        private bool _isNew;
        /// <summary>
        /// Message for the error banner at the top of the body. Null hides the banner.
        /// </summary>
        private string? _error;

        /// <summary>
        /// Filled by the reference capture at the end of BuildRenderTree, so it holds the dialog
        /// only after the first render.
        /// </summary>
        private ConfirmDialog _confirm = null!;

        /// <summary>
        /// Rules are fetched once here. Later refreshes come from SaveAsync and the confirm
        /// callbacks.
        /// </summary>
        protected override async Task OnInitializedAsync() { await LoadAsync(); }

        /// <summary>
        /// Renders the page title, a bar with the New rule button, and then the body. The body
        /// holds, in order, the error banner, one of loading text, empty state or rules table, and
        /// the editor panel when a rule is being edited. The ConfirmDialog is rendered last so its
        /// reference can be captured.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Automation rules")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenComponent<PageBar>(4);
            builder.AddComponentParameter(5, "Title", "Automation Rules");
            builder.AddComponentParameter(6, "Crumb", "Workflow");
            builder.AddAttribute(7, "Meta", (RenderFragment)(meta =>
                meta.AddMarkupContent(8, "<span>When an event matches, start a workflow — no rebuild, no deploy</span>")));
            builder.AddAttribute(9, "Actions", (RenderFragment)(bar =>
            {
                bar.OpenElement(10, "button");
                bar.AddAttribute(11, "class", "btn accent");
                // OpenCreate is synchronous, so the form appears on the re-render that follows
                // this click.
                bar.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreate));
                // RenderIcon uses three sequence numbers starting at the one it is given (13, 14,
                // 15 here), which is why the next content on this builder uses 16.
                RenderIcon(bar, 13, "plus");
                bar.AddContent(16, " New rule");
                bar.CloseElement();
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(17, "\n\n");

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "page-body");

            // The banner sits above both the list and the editor, so save errors appear at the top
            // of the page rather than next to the form.
            if (_error is not null)
            {
                builder.OpenElement(20, "div");
                builder.AddAttribute(21, "class", "banner error mb-16");
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "icon");
                RenderIcon(builder, 24, "alert");
                builder.CloseElement();
                builder.OpenElement(27, "div");
                builder.AddContent(28, _error);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Loading takes precedence. An empty list shows the onboarding banner only after
            // loading has finished.
            if (_loading)
            {
                builder.AddMarkupContent(29, "<p class=\"dim\">Loading…</p>");
            }
            else if (_rules.Count == 0)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "banner mb-16");
                builder.OpenElement(32, "span");
                builder.AddAttribute(33, "class", "icon");
                RenderIcon(builder, 34, "bolt");
                builder.CloseElement();
                builder.AddMarkupContent(37, " ");
                builder.AddMarkupContent(38, "<div>No automation rules yet. A rule links an event to a workflow — pick a trigger, write a "
                                             + "filter, and name the definition to start.</div>");
                builder.CloseElement();
            }
            else
            {
                RenderRulesTable(builder);
            }

            // The editor renders below the table or empty banner instead of replacing them, so the
            // list stays visible while editing.
            if (_editing is not null)
            {
                RenderEditor(builder);
            }

            builder.CloseElement();
            builder.AddMarkupContent(207, "\n\n");

            builder.OpenComponent<ConfirmDialog>(208);
            // The component reference reaches _confirm once rendering is done, which ConfirmToggle
            // and ConfirmDelete rely on.
            builder.AddComponentReferenceCapture(209, value => _confirm = (ConfirmDialog)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Adds one icon component at a fixed size of 13. It consumes sequence, sequence + 1 and
        /// sequence + 2, so callers leave a gap of three before their next number.
        /// </summary>
        private static void RenderIcon(RenderTreeBuilder builder, int sequence, string name)
        {
            builder.OpenComponent<GfIcon>(sequence);
            builder.AddComponentParameter(sequence + 1, "Name", name);
            builder.AddComponentParameter(sequence + 2, "Size", 13);
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits one table row per rule. Each row's cells keep the same sequence numbers on every
        /// pass of the loop, and the values captured in its handlers belong to that row's rule.
        /// </summary>
        private void RenderRulesTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(39, "table");
            builder.AddAttribute(40, "class", "table");
            builder.AddMarkupContent(41, "<thead><tr><th>Rule</th><th>Trigger</th><th>Filter / interval</th><th>Starts</th><th>Enabled</th><th></th></tr></thead>\n");
            builder.OpenElement(42, "tbody");

            foreach (UiAutomationRule r in _rules)
            {
                builder.OpenElement(43, "tr");

                builder.OpenElement(44, "td");
                builder.OpenElement(45, "span");
                builder.AddAttribute(46, "class", "mono");
                builder.AddContent(47, r.Id);
                builder.CloseElement();
                // Read-only rules get a platform chip next to the id. These same rules get a
                // toggle instead of Edit and Delete further along the row.
                if (r.IsReadOnly)
                {
                    builder.AddMarkupContent(48, "<span class=\"chip\" title=\"A platform rule. Visible so you can see what is already acting on your events; not yours to change.\">platform</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(49, "\n");

                builder.OpenElement(50, "td");
                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "chip");
                builder.AddContent(53, r.TriggerKind);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(54, "\n");

                builder.OpenElement(55, "td");
                builder.AddAttribute(56, "class", "mono dim");
                // Schedule rules store their interval in TriggerFilter, so this cell describes the
                // interval instead of showing a predicate. The comparison is exact and
                // case-sensitive.
                if (string.Equals(r.TriggerKind, Rules.ScheduleTriggerKind, StringComparison.Ordinal))
                {
                    string? interval = Rules.DescribeScheduleInterval(r.TriggerFilter);
                    // DescribeScheduleInterval returns null for an interval it cannot read. Such a
                    // rule is shown as never firing.
                    builder.AddContent(57, interval is not null ? "runs " + interval : "(no interval — never fires)");
                }
                else
                {
                    // An empty or whitespace-only filter matches every event of the trigger kind,
                    // and the cell shows that instead of blank text.
                    builder.AddContent(58, string.IsNullOrWhiteSpace(r.TriggerFilter) ? "(every event)" : r.TriggerFilter);
                }
                builder.CloseElement();
                builder.AddMarkupContent(59, "\n");

                builder.OpenElement(60, "td");
                if (r.Actions.Count == 0)
                {
                    builder.AddMarkupContent(61, "<span class=\"dim\" title=\"This rule fires and starts nothing.\">— nothing</span>");
                }
                else
                {
                    // Lists the definition keys of all actions, comma-separated. For example, two
                    // actions with keys a and b show "a, b".
                    builder.AddContent(62, string.Join(", ", r.Actions.Select(a => a.DefinitionKey)));
                }
                builder.CloseElement();
                builder.AddMarkupContent(63, "\n");

                builder.OpenElement(64, "td");
                // Only platform rules can be toggled from the list. Editable rules show plain yes
                // or no here and change Enabled through the editor's checkbox.
                if (r.IsReadOnly)
                {
                    builder.OpenElement(65, "button");
                    builder.AddAttribute(66, "class", "btn " + (r.Enabled ? "" : "primary"));
                    builder.AddAttribute(67, "disabled", _saving);
                    // The lambda captures this row's rule as it was at render time. ConfirmToggle
                    // flips that snapshot's Enabled value.
                    builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmToggle(r)));
                    builder.AddAttribute(69, "title", r.Enabled ? "Stop this shipped rule from firing" : "Let this shipped rule start workflows");
                    builder.AddContent(70, r.Enabled ? "on" : "off");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(71, r.Enabled ? "yes" : "no");
                }
                builder.CloseElement();
                builder.AddMarkupContent(72, "\n");

                builder.OpenElement(73, "td");
                builder.AddAttribute(74, "class", "right");
                // Edit and Delete are offered only for rules that are not read-only.
                if (!r.IsReadOnly)
                {
                    builder.OpenElement(75, "button");
                    builder.AddAttribute(76, "class", "btn sm");
                    builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEdit(r)));
                    builder.AddContent(78, "Edit");
                    builder.CloseElement();
                    builder.AddMarkupContent(79, " ");
                    builder.OpenElement(80, "button");
                    builder.AddAttribute(81, "class", "btn sm");
                    builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ConfirmDelete(r)));
                    builder.AddContent(83, "Delete");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderEditor(RenderTreeBuilder builder)
        {
            // Guards the editor against being rendered with no rule. BuildRenderTree already
            // checks this before calling.
            if (_editing is null) return;

            builder.OpenElement(84, "div");
            builder.AddAttribute(85, "class", "panel mt-16");
            builder.OpenElement(86, "h3");
            builder.AddContent(87, _isNew ? "New rule" : "Edit " + _editing.Id);
            builder.CloseElement();
            builder.AddMarkupContent(88, "\n\n");

            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "saga-field");
            builder.AddMarkupContent(91, "<label>Rule id</label>\n");
            builder.OpenElement(92, "input");
            builder.AddAttribute(93, "class", "input mono");
            builder.AddAttribute(94, "value", _editing.Id);
            // An existing rule's id cannot change in the editor. Only a new rule takes an id here.
            builder.AddAttribute(95, "disabled", !_isNew);
            builder.AddAttribute(96, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                // `with` produces a new record and assigns it to _editing. The instance in _rules
                // is left unchanged, which is what lets Cancel discard edits.
                _editing = _editing! with { Id = AsStr(e.Value) };
            }));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(97, "\n\n");

            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "saga-field");
            builder.AddMarkupContent(100, "<label>Trigger</label>\n");
            builder.OpenElement(101, "select");
            builder.AddAttribute(102, "class", "input select");
            builder.AddAttribute(103, "value", _editing.TriggerKind);
            builder.AddAttribute(104, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
            {
                _editing = _editing! with { TriggerKind = AsStr(e.Value) };
            }));
            // The options come from the service's TriggerKinds list, the same list OpenCreate
            // takes its default kind from.
            foreach (string kind in Rules.TriggerKinds)
            {
                builder.OpenElement(105, "option");
                builder.AddAttribute(106, "value", kind);
                builder.AddContent(107, kind);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // The interval field and the filter field both edit TriggerFilter. Text entered under
            // one trigger kind therefore stays in place when the kind is switched.
            if (IsSchedule)
            {
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "class", "saga-field");
                builder.AddMarkupContent(110, "<label>Interval <span class=\"dim\">(seconds — this is not a predicate)</span></label>\n");
                builder.OpenElement(111, "input");
                builder.AddAttribute(112, "class", "input mono");
                builder.AddAttribute(113, "value", _editing.TriggerFilter);
                builder.AddAttribute(114, "placeholder", "3600");
                builder.AddAttribute(115, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _editing = _editing! with { TriggerFilter = AsStr(e.Value) };
                }));
                builder.CloseElement();
                builder.AddMarkupContent(116, "\n");
                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "fs-11");
                builder.AddAttribute(119, "style", "color:var(--text-2);margin-top:4px");
                builder.AddMarkupContent(120, "\nA schedule has no event to match, so this field carries how often the rule runs.\n");
                builder.AddMarkupContent(121, "<span class=\"mono\">3600</span>, or ");
                builder.AddMarkupContent(122, "<span class=\"mono\">interval:3600</span> /\n");
                builder.AddMarkupContent(123, "<span class=\"mono\">every:3600</span>. Empty or unreadable and it never fires.\n");
                // Preview of the interval being edited. It refreshes on each committed change to
                // the field and is left out when the text cannot be read.
                string? interval = Rules.DescribeScheduleInterval(_editing.TriggerFilter);
                if (interval is not null)
                {
                    builder.OpenElement(124, "span");
                    builder.AddAttribute(125, "style", "color:var(--success-text)");
                    builder.AddContent(126, " Runs ");
                    builder.AddContent(127, interval);
                    builder.AddContent(128, ".");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(129, "div");
                builder.AddAttribute(130, "class", "saga-field");
                builder.AddMarkupContent(131, "<label>Filter <span class=\"dim\">(leave empty to match every event of that kind)</span></label>\n");
                builder.OpenElement(132, "input");
                builder.AddAttribute(133, "class", "input mono");
                builder.AddAttribute(134, "value", _editing.TriggerFilter);
                builder.AddAttribute(135, "placeholder", "source == \"github\"");
                builder.AddAttribute(136, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _editing = _editing! with { TriggerFilter = AsStr(e.Value) };
                }));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(137, "label");
            builder.AddAttribute(138, "class", "chk-row");
            builder.OpenElement(139, "input");
            builder.AddAttribute(140, "type", "checkbox");
            builder.AddAttribute(141, "checked", _editing.Enabled);
            builder.AddAttribute(142, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnEnabledChanged));
            builder.CloseElement();
            builder.AddMarkupContent(143, "\n");
            builder.AddMarkupContent(144, "<span>Enabled</span>");
            builder.CloseElement();
            builder.AddMarkupContent(145, "\n\n");

            builder.AddMarkupContent(146, "<div class=\"uppercase-label mt-16\">Starts these workflows</div>");
            // One inset panel per draft action. Each input writes back to _actions at its own
            // index through a record `with` copy.
            for (int i = 0; i < _actions.Count; i++)
            {
                // The handlers below must capture a per-iteration copy. The for-loop variable is
                // shared across iterations, so without this copy every handler would see its final
                // value, _actions.Count, and index past the end of the list.
                int idx = i;
                builder.OpenElement(147, "div");
                builder.AddAttribute(148, "class", "panel-inset");

                builder.OpenElement(149, "div");
                builder.AddAttribute(150, "class", "saga-field");
                builder.AddMarkupContent(151, "<label>Definition key</label>\n");
                builder.OpenElement(152, "input");
                builder.AddAttribute(153, "class", "input mono");
                builder.AddAttribute(154, "value", _actions[idx].DefinitionKey);
                builder.AddAttribute(155, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _actions[idx] = _actions[idx] with { DefinitionKey = AsStr(e.Value) };
                }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(156, "\n");

                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "saga-field");
                builder.AddMarkupContent(159, "<label>Start input <span class=\"dim\">(JSON object)</span></label>\n");
                builder.OpenElement(160, "input");
                builder.AddAttribute(161, "class", "input mono");
                builder.AddAttribute(162, "value", _actions[idx].StartInputJson);
                builder.AddAttribute(163, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _actions[idx] = _actions[idx] with { StartInputJson = AsStr(e.Value) };
                }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(164, "\n");

                builder.OpenElement(165, "div");
                builder.AddAttribute(166, "class", "saga-field");
                builder.AddMarkupContent(167, "<label>Participants <span class=\"dim\">(JSON object)</span></label>\n");
                builder.OpenElement(168, "input");
                builder.AddAttribute(169, "class", "input mono");
                builder.AddAttribute(170, "value", _actions[idx].ParticipantsJson);
                builder.AddAttribute(171, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    _actions[idx] = _actions[idx] with { ParticipantsJson = AsStr(e.Value) };
                }));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(172, "\n");

                builder.OpenElement(173, "label");
                builder.AddAttribute(174, "class", "chk-row");
                builder.OpenElement(175, "input");
                builder.AddAttribute(176, "type", "checkbox");
                builder.AddAttribute(177, "checked", _actions[idx].AdvanceOnStart);
                builder.AddAttribute(178, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                {
                    // A value that is not a boolean counts as unchecked.
                    _actions[idx] = _actions[idx] with { AdvanceOnStart = e.Value is bool on && on };
                }));
                builder.CloseElement();
                builder.AddMarkupContent(179, "\n");
                builder.AddMarkupContent(180, "<span>Advance immediately on start</span>");
                builder.CloseElement();
                builder.AddMarkupContent(181, "\n");

                builder.OpenElement(182, "button");
                builder.AddAttribute(183, "class", "btn sm");
                // Removing shifts every later action down one index. The re-render after this
                // click rebuilds the panels from the current list.
                builder.AddAttribute(184, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _actions.RemoveAt(idx)));
                builder.AddContent(185, "Remove");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(186, "button");
            builder.AddAttribute(187, "class", "btn");
            // AddAction changes only the draft list. The new action reaches the rule only when
            // Save runs.
            builder.AddAttribute(188, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAction));
            RenderIcon(builder, 189, "plus");
            builder.AddContent(192, " Add workflow");
            builder.CloseElement();
            builder.AddMarkupContent(193, "\n\n");

            builder.OpenElement(194, "div");
            builder.AddAttribute(195, "class", "row mt-16");
            builder.AddAttribute(196, "style", "gap:8px");
            builder.OpenElement(197, "button");
            builder.AddAttribute(198, "class", "btn accent");
            builder.AddAttribute(199, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
            builder.AddAttribute(200, "disabled", _saving);
            builder.AddContent(201, _saving ? "Saving…" : "Save");
            builder.CloseElement();
            builder.AddMarkupContent(202, " ");
            builder.OpenElement(203, "button");
            builder.AddAttribute(204, "class", "btn");
            // Cancel drops the edited rule and clears the banner. _actions is left as it is, and
            // the next OpenCreate or OpenEdit replaces it.
            builder.AddAttribute(205, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                _editing = null;
                _error = null;
            }));
            builder.AddContent(206, "Cancel");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Fetches the full list from the service. A failure is logged and shown as a fixed
        /// message, and _loading is cleared whether or not the call succeeded.
        /// </summary>
        private async Task LoadAsync()
        {
            _loading = true;
            try
            {
                _rules = await Rules.ListAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, @"Failed to list automation rules");
                _error = @"Could not load rules.";
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Starts a blank rule whose trigger kind is the first entry of TriggerKinds, so that list
        /// must hold at least one kind. The draft action list starts empty.
        /// </summary>
        private void OpenCreate()
        {
            _isNew = true;
            _error = null;
            _actions = new();
            _editing = new UiAutomationRule(string.Empty, string.Empty, true, Rules.TriggerKinds[ 0 ], null,
                Array.Empty<UiAutomationAction>(), false);
        }

        private void OpenEdit(UiAutomationRule r)
        {
            _isNew   = false;
            _error   = null;
            // ToList gives the editor its own list, so changes to the draft leave r.Actions
            // untouched until Save.
            _actions = r.Actions.ToList();
            _editing = r;
        }

        /// <summary>
        /// Appends a blank action to the draft. Both JSON inputs of the new action start as an
        /// empty object, "{}".
        /// </summary>
        private void AddAction() => _actions.Add(new UiAutomationAction(string.Empty, false, "{}", "{}"));

        /// <summary>
        /// Any value that is not a boolean counts as unchecked, so the rule is then saved as
        /// disabled.
        /// </summary>
        private void OnEnabledChanged(ChangeEventArgs e)
        {
            _editing = _editing! with { Enabled = e.Value is bool on && on };
        }

        /// <summary>
        /// Sends the edited rule, carrying the draft actions, to the service. Error text from the
        /// service keeps the form open with the message. Success closes the form and reloads the
        /// list.
        /// </summary>
        private async Task SaveAsync()
        {
            if (_editing is null) return;
            _saving = true;
            _error = null;
            try
            {
                // The draft actions are merged into the rule only here. Until this call,
                // _editing.Actions still holds the list the edit started from.
                string? error = await Rules.SaveAsync(_editing with
                {
                    Actions = _actions
                });
                // A non-null string is a refusal the service reports. The editor stays open so the
                // user can correct the input and save again.
                if (error is not null)
                {
                    _error = error;
                    return;
                }
                // The form is closed before the reload, so the refreshed list renders without the
                // editor.
                _editing = null;
                await LoadAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, @"Failed to save automation rule {RuleId}", _editing?.Id);
                _error = @"Could not save the rule.";
            }
            finally
            {
                // Re-enables the Save and toggle buttons whether the save succeeded, was refused
                // or threw.
                _saving = false;
            }
        }

        /// <summary>
        /// Asks for confirmation before flipping a platform rule. The title, message and button
        /// text depend on whether the rule is currently on. After confirmation the service is
        /// called, its result shown and the list reloaded.
        /// </summary>
        private void ConfirmToggle(UiAutomationRule r)
        {
            _confirm?.Show(r.Enabled ? @"Turn off '" + r.Id + @"'" : @"Turn on '" + r.Id + @"'",
                r.Enabled
                    ? @"It stops matching immediately. Workflows it already started keep running, and nothing "
                      + @"replaces it — inbox actions this rule handled will simply not start a workflow."
                    : @"This is a cutover. The rule starts workflows for every matching inbox action from now on. "
                      + @"Do not turn it on if a matching Inbox:*LifecycleBridge is switched on — both routes "
                      + @"would process the same events. The switch refuses if it can see one.",
                r.Enabled ? @"Turn off" : @"Turn on",
                async _ =>
                {
                    // The new state is the opposite of the row's snapshot. For example, a rule
                    // shown as on is sent false.
                    string? error = await Rules.SetPlatformRuleEnabledAsync(r.Id, !r.Enabled);
                    // A null result clears any earlier banner. Otherwise the service's refusal
                    // text is shown.
                    _error = error;
                    await LoadAsync();
                    // Requests a re-render so the reloaded list and any banner appear once the
                    // dialog callback completes.
                    StateHasChanged();
                });
        }

        /// <summary>
        /// Removes an editable rule by id after confirmation, then reloads the list.
        /// </summary>
        private void ConfirmDelete(UiAutomationRule r)
        {
            _confirm?.Show(@"Delete rule '" + r.Id + @"'",
                @"The rule stops matching immediately. Workflows it already started keep running.",
                @"Delete",
                async _ =>
                {
                    await Rules.DeleteAsync(r.Id);
                    await LoadAsync();
                    StateHasChanged();
                });
        }

        /// <summary>
        /// True when the rule in the editor has the schedule trigger kind. The comparison is
        /// ordinal, so kinds differing only in case do not match.
        /// </summary>
        private bool IsSchedule => string.Equals(
            _editing?.TriggerKind, Rules.ScheduleTriggerKind, StringComparison.Ordinal);

        /// <summary>
        /// Turns a change-event value into text, with null becoming an empty string. A cleared
        /// input therefore stores "" rather than null.
        /// </summary>
        private static string AsStr(object? v) => v?.ToString() ?? string.Empty;

        /// <summary>
        /// Lets the class carry its render mode as an attribute. Its Mode is
        /// RenderMode.InteractiveServer, so the page's handlers run on the server over an
        /// interactive connection.
        /// </summary>
        private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}
