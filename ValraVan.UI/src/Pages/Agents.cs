/*
 * Renders a signed-in page that lists the current user's agents next to a detail pane for one
 * selected agent. OnInitializedAsync resolves the user id, loads agents through the agent service
 * and starts a ten-second timer that reloads them. LoadAgentsAsync is the one place that replaces
 * _agents, sets _loading and _loadError and picks _selected again. BuildRenderTree wraps
 * RenderPage in an ErrorBoundary, and RenderPage passes the smaller render methods to PageBar and
 * ListDetailLayout as fragments. Clicks on a card, on back, on save and on the toggle change
 * _selected, _userCleared or the selected card and call the service, and Dispose stops the timer.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// The render-mode attribute is the nested class at the end of this type, which returns
/// RenderMode.InteractiveServer, so the page runs interactively on the server.
/// </summary>
[Authorize]
[Route("/agents")]
[Agents.InteractiveServerRenderModeAttribute]
public class Agents : ComponentBase, IDisposable
{
    /// <summary>
    /// Each successful load replaces this with a new list of new card objects; when a load fails,
    /// the previous list stays in place and is still rendered.
    /// </summary>
    private List<UiAgentCard> _agents = [];
    /// <summary>
    /// After each load this points into the current _agents, re-matched by AgentId; null makes the
    /// detail pane show its placeholder and the detail header render nothing.
    /// </summary>
    private UiAgentCard? _selected;
    /// <summary>
    /// Starts true so the first render, before the first load finishes, shows the loading bar and
    /// not the "no agents" state.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Set by the back callback and cleared by Select; while it is true, LoadAgentsAsync does not
    /// fall back to selecting the first agent.
    /// </summary>
    private bool _userCleared;
    /// <summary>
    /// When non-null, an error message with a Retry button is rendered above the list; a later
    /// successful load resets it to null.
    /// </summary>
    private string? _loadError;
    /// <summary>
    /// "anonymous" is a marker value: LoadAgentsAsync compares against it to choose
    /// GetAvailableAsync(null) over GetByUserAsync, and the empty-list text shows it.
    /// </summary>
    private string _userId = "anonymous";
    [Inject] private IIdentityContext Identity { get; set; } = null!;
    [Inject] private IUiAgentService AgentService { get; set; } = null!;
    /// <summary>
    /// Created only after the first load completes, and disposed in Dispose.
    /// </summary>
    private System.Threading.Timer? _refreshTimer;
    /// <summary>
    /// Filled by the component reference capture in BuildRenderTree so that the Retry button in
    /// RenderError can call Recover on this boundary.
    /// </summary>
    private ErrorBoundary? _errorBoundary;

    [Parameter]
    public string? Focus { get; set; }

    /// <summary>
    /// Sequence numbers are tied to each call site and must stay the same across renders, because
    /// Blazor diffs the render tree by them; the render methods below each use their own fixed
    /// numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Agents — ValraVan")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.OpenComponent<ErrorBoundary>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderPage);
        // The exception passed to ErrorContent is ignored, so every error the boundary catches
        // shows the same RenderError block.
        builder.AddAttribute(195, "ErrorContent", (RenderFragment<Exception>)(_ => RenderError));
        builder.AddComponentReferenceCapture(204, value => _errorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
    }

    private void RenderPage(RenderTreeBuilder builder)
    {
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "page-full");

        builder.OpenComponent<PageBar>(8);
        builder.AddComponentParameter(9, "Title", "Agents");
        builder.AddComponentParameter(10, "Crumb", "Workspace");
        builder.AddAttribute(11, "Meta", (RenderFragment)RenderMeta);
        builder.AddAttribute(21, "Actions", (RenderFragment)RenderActions);
        builder.CloseComponent();

        builder.AddMarkupContent(29, "\r\n\r\n        ");

        builder.OpenComponent<ListDetailLayout>(30);
        builder.AddComponentParameter(31, "ListWidth", "280px");
        // Passes whether a card is currently selected.
        builder.AddComponentParameter(32, "HasSelection", (bool?)(_selected != null));
        // Clearing the selection alone is not enough: without _userCleared, the next timer refresh
        // would select the first agent again.
        builder.AddComponentParameter(33, "OnBack", EventCallback.Factory.Create(this, () => { _selected = null; _userCleared = true; }));
        builder.AddComponentParameter(34, "BackLabel", "Agents");
        builder.AddAttribute(35, "ListHeader", (RenderFragment)RenderListHeader);
        builder.AddAttribute(44, "ListBody", (RenderFragment)RenderListBody);
        builder.AddAttribute(95, "DetailHeader", (RenderFragment)RenderDetailHeader);
        builder.AddAttribute(134, "Detail", (RenderFragment)RenderDetail);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders nothing for an empty list; for example, 5 agents of which 2 are Online render "5
    /// agents · 2 online".
    /// </summary>
    private void RenderMeta(RenderTreeBuilder builder)
    {
        if (_agents.Count == 0) return;

        builder.AddMarkupContent(12, "<span class=\"dot\"></span>\r\n                    ");
        builder.OpenElement(13, "span");
        builder.AddContent(14, _agents.Count);
        builder.AddContent(15, " agents");
        builder.CloseElement();
        builder.AddMarkupContent(16, "\r\n                    ");
        builder.AddMarkupContent(17, "<span class=\"muted\">·</span>\r\n                    ");
        builder.OpenElement(18, "span");
        builder.AddContent(19, _agents.Count(a => a.Status == UiAgentStatus.Online));
        builder.AddContent(20, " online");
        builder.CloseElement();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(22, "button");
        builder.AddAttribute(23, "class", "btn");
        // A component EventCallback re-renders this page after LoadAgentsAsync completes, so the
        // Refresh button needs no explicit StateHasChanged.
        builder.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAgentsAsync));
        builder.OpenComponent<GfIcon>(25);
        builder.AddComponentParameter(26, "Name", "refresh");
        builder.AddComponentParameter(27, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(28, " Refresh");
        builder.CloseElement();
    }

    private void RenderListHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "row");
        builder.AddMarkupContent(38, "<div class=\"uppercase-label flex-1\">Agents</div>\r\n                    ");
        builder.OpenElement(39, "span");
        builder.AddAttribute(40, "class", "mono");
        builder.AddAttribute(41, "style", "font-size:11px;color:var(--text-3)");
        builder.AddContent(42, _agents.Count);
        builder.CloseElement();
        builder.CloseElement();

        // The thin skeleton bar shows during every load, including timer refreshes, because
        // LoadAgentsAsync sets _loading back to true each time.
        if (_loading)
        {
            builder.AddMarkupContent(43, "<div class=\"loading-skeleton\" style=\"height:3px;margin-top:8px\"></div>");
        }
    }

    /// <summary>
    /// The error block does not return, so cards from the last good load still render below the
    /// message; the empty state appears only when no load is running, there is no error and the
    /// list is empty.
    /// </summary>
    private void RenderListBody(RenderTreeBuilder builder)
    {
        if (_loadError != null)
        {
            builder.OpenElement(205, "div");
            builder.AddAttribute(206, "class", "ld-empty");
            builder.AddContent(207, _loadError);
            builder.OpenElement(208, "button");
            builder.AddAttribute(209, "class", "btn btn-sm");
            builder.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAgentsAsync));
            builder.AddContent(211, "Retry");
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!_loading && _loadError == null && _agents.Count == 0)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "ld-empty");
            builder.OpenComponent<GfIcon>(47);
            builder.AddComponentParameter(48, "Name", "agent");
            builder.AddComponentParameter(49, "Size", 28);
            builder.CloseComponent();
            builder.AddMarkupContent(50, "\r\n                        ");
            builder.OpenElement(51, "div");
            builder.AddContent(52, "No agents registered for ");
            builder.AddContent(53, _userId);
            builder.AddContent(54, ".");
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n                        ");
            builder.AddMarkupContent(56, "<div style=\"max-width:280px;font-size:11px\">Agents self-register when they connect via MCP or Bridge.</div>\r\n                        ");
            builder.OpenElement(57, "a");
            builder.AddAttribute(58, "class", "btn accent mt-8");
            builder.AddAttribute(59, "href", "/admin/fleet");
            builder.OpenComponent<GfIcon>(60);
            builder.AddComponentParameter(61, "Name", "bolt");
            builder.AddComponentParameter(62, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(63, " Set up a bridge");
            builder.CloseElement();
            builder.CloseElement();
            return;
        }

        foreach (var a in _agents)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "mc-agent " + (IsSelected(a) ? "active" : ""));
            // The lambda captures this card object, so Select stores the instance from the list
            // that was current when the page rendered.
            builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(a)));

            builder.OpenElement(67, "div");
            builder.AddAttribute(68, "class", "row");
            builder.AddAttribute(69, "style", "gap:6px");
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "chip-dot");
            builder.AddAttribute(72, "style", "width:6px;height:6px;background:" + StatusDot(a.Status));
            builder.CloseElement();
            builder.AddMarkupContent(73, "\r\n                                ");
            builder.OpenElement(74, "span");
            builder.AddAttribute(75, "class", "mc-agent-id truncate");
            builder.AddContent(76, a.FriendlyName ?? a.Name);
            // The bridge name is appended as "@name" only when it is non-empty.
            builder.AddContent(77, string.IsNullOrEmpty(a.BridgeName) ? "" : "@" + a.BridgeName);
            builder.CloseElement();
            builder.AddMarkupContent(78, "\r\n                                <div class=\"spacer\"></div>\r\n                                ");
            builder.OpenElement(79, "span");
            builder.AddAttribute(80, "class", "chip " + StatusChip(a.Status));
            builder.AddContent(81, a.Status);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(82, "\r\n                            ");
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "mc-agent-meta");
            builder.AddContent(85, a.Kind.ToUpperInvariant());
            builder.AddMarkupContent(86, " · ");
            builder.AddContent(87, a.Role);
            builder.AddMarkupContent(88, " · ");
            // The location shows the bridge name, otherwise the workstation name, and "—" when
            // both are null or empty.
            builder.AddContent(89, !string.IsNullOrEmpty(a.BridgeName)
                ? a.BridgeName
                : string.IsNullOrEmpty(a.WorkstationName) ? "—" : a.WorkstationName);
            builder.CloseElement();

            if (a.MaxConcurrency > 0)
            {
                // Load is tasks times 100 divided by capacity, using integer division and capped
                // at 100: 3 tasks of 4 gives 75, 1 of 3 gives 33, and 6 of 4 gives 150, which is
                // capped to 100.
                var load = Math.Min(100, a.CurrentTasks.Count * 100 / Math.Max(1, a.MaxConcurrency));
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "mc-agent-bar");
                builder.OpenElement(92, "div");
                builder.AddAttribute(93, "class", "mc-agent-bar-fill");
                builder.AddAttribute(94, "style", $"width:{load}%");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Renders five label/value pairs separated by a one-pixel divider, or nothing at all when no
    /// agent is selected.
    /// </summary>
    private void RenderDetailHeader(RenderTreeBuilder builder)
    {
        var a = _selected;
        if (a == null) return;

        const string divider = "\r\n                        <div style=\"width:1px;height:26px;background:var(--border)\"></div>\r\n                        ";

        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "mc-status p-0");

        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "mc-status-item");
        builder.AddMarkupContent(100, "<span class=\"mc-status-l\">Agent</span>\r\n                            ");
        builder.OpenElement(101, "span");
        builder.AddAttribute(102, "class", "mc-status-v");
        builder.AddContent(103, a.FriendlyName ?? a.Name);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(104, divider);
        builder.OpenElement(105, "div");
        builder.AddAttribute(106, "class", "mc-status-item");
        builder.AddMarkupContent(107, "<span class=\"mc-status-l\">Kind</span>\r\n                            ");
        builder.OpenElement(108, "span");
        builder.AddAttribute(109, "class", "mc-status-v");
        builder.AddContent(110, a.Kind.ToUpperInvariant());
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(111, divider);
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "mc-status-item");
        builder.AddMarkupContent(114, "<span class=\"mc-status-l\">State</span>\r\n                            ");
        builder.OpenElement(115, "span");
        // Only Online and Busy get a colour class; every other status renders without one.
        var stateClass = a.Status switch
        {
            UiAgentStatus.Online => "ok",
            UiAgentStatus.Busy => "warn",
            _ => ""
        };
        builder.AddAttribute(116, "class", "mc-status-v " + stateClass);
        builder.AddContent(117, a.Status);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(118, divider);
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "mc-status-item");
        builder.AddMarkupContent(121, "<span class=\"mc-status-l\">Tasks</span>\r\n                            ");
        builder.OpenElement(122, "span");
        builder.AddAttribute(123, "class", "mc-status-v");
        builder.AddContent(124, a.CurrentTasks.Count);
        builder.AddContent(125, " / ");
        builder.AddContent(126, a.MaxConcurrency);
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(127, divider);
        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "class", "mc-status-item");
        builder.AddMarkupContent(130, "<span class=\"mc-status-l\">Heartbeat</span>\r\n                            ");
        builder.OpenElement(131, "span");
        builder.AddAttribute(132, "class", "mc-status-v");
        builder.AddContent(133, FormatAge(a.LastHeartbeat));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Reads _selected once into a local, so every handler below acts on the card that was selected
    /// when this fragment rendered.
    /// </summary>
    private void RenderDetail(RenderTreeBuilder builder)
    {
        var sel = _selected;
        if (sel == null)
        {
            builder.OpenElement(188, "div");
            builder.AddAttribute(189, "class", "ld-empty");
            builder.OpenComponent<GfIcon>(190);
            builder.AddComponentParameter(191, "Name", "agent");
            builder.AddComponentParameter(192, "Size", 28);
            builder.CloseComponent();
            builder.AddMarkupContent(193, "\r\n                        ");
            builder.AddMarkupContent(194, "<div>Select an agent to view details</div>");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(135, "div");
        builder.AddAttribute(136, "style", "padding:16px 24px");

        builder.AddMarkupContent(137, "<div class=\"uppercase-label mb-8\">Skills</div>\r\n                        ");
        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "op-grid");
        builder.AddAttribute(140, "style", "margin-bottom:18px");
        if (sel.Skills.Count == 0)
        {
            builder.AddMarkupContent(141, "<span class=\"muted fs-12\">No declared skills</span>");
        }
        else
        {
            foreach (var skill in sel.Skills)
            {
                builder.OpenElement(142, "span");
                builder.AddAttribute(143, "class", "chip line");
                builder.AddContent(144, skill);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.AddMarkupContent(145, "\r\n\r\n                        ");
        builder.OpenElement(146, "div");
        builder.AddAttribute(147, "class", "uppercase-label mb-8");
        builder.AddMarkupContent(148, "Current tasks · ");
        builder.AddContent(149, sel.CurrentTasks.Count);
        builder.CloseElement();
        builder.AddMarkupContent(150, "\r\n                        ");
        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "card");
        builder.AddAttribute(153, "style", "margin-bottom:18px");
        if (sel.CurrentTasks.Count == 0)
        {
            builder.AddMarkupContent(154, "<div class=\"card-bd muted fs-12\">Idle — no tasks in flight.</div>");
        }
        else
        {
            foreach (var task in sel.CurrentTasks)
            {
                builder.OpenElement(155, "div");
                builder.AddAttribute(156, "style", "padding:8px 14px;border-bottom:1px solid var(--divider);font-size:12px");
                builder.AddAttribute(157, "class", "mono");
                builder.AddContent(158, task);
                builder.CloseElement();
            }
        }
        builder.CloseElement();

        builder.AddMarkupContent(159, "\r\n\r\n                        ");
        builder.AddMarkupContent(160, "<div class=\"uppercase-label mb-8\">Settings</div>\r\n                        ");
        builder.OpenElement(161, "div");
        builder.AddAttribute(162, "class", "card card-bd");
        builder.AddAttribute(163, "style", "display:flex;flex-direction:column;gap:12px;max-width:420px");

        builder.OpenElement(164, "div");
        builder.AddMarkupContent(165, "<div class=\"uppercase-label mb-4\">Friendly name</div>\r\n                                ");
        builder.OpenElement(166, "div");
        builder.AddAttribute(167, "class", "row");
        builder.OpenElement(168, "input");
        builder.AddAttribute(169, "class", "input");
        builder.AddAttribute(170, "placeholder", sel.Name);
        builder.AddAttribute(171, "value", BindConverter.FormatValue(sel.FriendlyName));
        // The binder writes the typed value straight onto the card object on change. Nothing
        // reaches the service until Save, and the next load replaces this card with a fresh one
        // from the service.
        builder.AddAttribute(172, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => sel.FriendlyName = value, sel.FriendlyName));
        // Marks the value attribute as updated by the browser element, so the renderer diffs it
        // correctly while the user is typing.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(173, "\r\n                                    ");
        builder.OpenElement(174, "button");
        builder.AddAttribute(175, "class", "btn");
        builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SaveFriendlyName(sel)));
        builder.OpenComponent<GfIcon>(177);
        builder.AddComponentParameter(178, "Name", "check");
        builder.AddComponentParameter(179, "Size", 13);
        builder.CloseComponent();
        builder.AddMarkupContent(180, " Save\r\n                                    ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(181, "\r\n                            ");
        builder.OpenElement(182, "div");
        builder.AddAttribute(183, "class", "row");
        builder.AddMarkupContent(184, "<span style=\"flex:1;font-size:12px;color:var(--text-2)\">Lendable to other operators</span>\r\n                                ");
        builder.OpenElement(185, "span");
        // The effective setting is BorrowableOverride when it is set, otherwise Borrowable; a
        // click sends the opposite of that effective value.
        builder.AddAttribute(186, "class", "toggle " + ((sel.BorrowableOverride ?? sel.Borrowable) ? "on" : ""));
        builder.AddAttribute(187, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
            () => ToggleBorrowable(sel, !(sel.BorrowableOverride ?? sel.Borrowable))));
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderError(RenderTreeBuilder builder)
    {
        builder.OpenElement(196, "div");
        builder.AddAttribute(197, "class", "card");
        builder.AddAttribute(198, "style", "padding:14px;margin:16px;color:var(--danger-text)");
        builder.AddMarkupContent(199, "\r\n            An error occurred loading this page.\r\n            ");
        builder.OpenElement(200, "button");
        builder.AddAttribute(201, "class", "btn btn-sm");
        // Recover resets the boundary so that RenderPage is attempted again on the next render.
        builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _errorBoundary?.Recover(); }));
        builder.AddContent(203, "Retry");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Must run before the first load, because LoadAgentsAsync branches on _userId.
        _userId = ResolveUserId();
        await LoadAgentsAsync();

        // The first tick comes 10 seconds after the first load and then every 10 seconds. The
        // callback runs on a thread-pool thread, so InvokeAsync moves the load and the render onto
        // the component's dispatcher. StateHasChanged is needed because a timer tick, unlike an
        // event handler, triggers no render.
        _refreshTimer = new System.Threading.Timer(async _ =>
        {
            await InvokeAsync(async () =>
            {
                await LoadAgentsAsync();
                StateHasChanged();
            });
        }, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Callers re-render afterwards, either the EventCallback machinery or the timer's
    /// StateHasChanged; this method only updates fields.
    /// </summary>
    private async Task LoadAgentsAsync()
    {
        _loading = true;
        try
        {
            _agents = _userId == "anonymous"
                ? [.. await AgentService.GetAvailableAsync(null)]
                : [.. await AgentService.GetByUserAsync(_userId)];
            // Keep the same agent selected across refreshes by matching AgentId, because each load
            // replaces every card object. If that agent is gone, or nothing was selected, the
            // first agent is selected instead, unless the user cleared the selection with back.
            // If the list is empty, nothing is selected.
            _selected = _agents.FirstOrDefault(a => a.AgentId == _selected?.AgentId)
                        ?? (_userCleared ? null : _agents.FirstOrDefault());
            _loadError = null;
        }
        catch (Exception)
        {
            // The catch leaves _agents and _selected unchanged, so the stale list and selection
            // stay visible under this message.
            _loadError = "Could not load agents. The list shown may be out of date.";
        }
        // Runs after both the success path and the catch, so the loading bar always clears.
        _loading = false;
    }

    /// <summary>
    /// Compares by AgentId rather than by reference.
    /// </summary>
    private bool IsSelected(UiAgentCard a) => _selected != null && a.AgentId == _selected.AgentId;

    /// <summary>
    /// Clearing _userCleared lets later refreshes fall back to the first agent again if this one
    /// disappears.
    /// </summary>
    private void Select(UiAgentCard a)
    {
        _selected = a;
        _userCleared = false;
    }

    /// <summary>
    /// Sends whatever value the input binder last wrote onto the card; the card itself is not
    /// changed here.
    /// </summary>
    private async Task SaveFriendlyName(UiAgentCard agent)
    {
        await AgentService.UpdateFriendlyNameAsync(agent.AgentId, agent.FriendlyName);
    }

    /// <summary>
    /// The override is set on the card before the service call, so the toggle shows the new state
    /// on the re-render that follows.
    /// </summary>
    private async Task ToggleBorrowable(UiAgentCard agent, bool value)
    {
        agent.BorrowableOverride = value;
        await AgentService.UpdateBorrowableAsync(agent.AgentId, value);
        StateHasChanged();
    }

    /// <summary>
    /// Both an unauthenticated identity and an authenticated one with a null UserId map to the
    /// "anonymous" marker.
    /// </summary>
    private string ResolveUserId() =>
        Identity.IsAuthenticated ? (Identity.UserId ?? "anonymous") : "anonymous";

    /// <summary>
    /// Any status other than Online, Busy or Error gets the muted text colour.
    /// </summary>
    private static string StatusDot(UiAgentStatus status) => status switch
    {
        UiAgentStatus.Online => "var(--success)",
        UiAgentStatus.Busy => "var(--warn)",
        UiAgentStatus.Error => "var(--danger)",
        _ => "var(--text-3)"
    };

    /// <summary>
    /// Any status other than Online, Busy or Error gets no chip class.
    /// </summary>
    private static string StatusChip(UiAgentStatus status) => status switch
    {
        UiAgentStatus.Online => "success",
        UiAgentStatus.Busy => "warn",
        UiAgentStatus.Error => "danger",
        _ => ""
    };

    /// <summary>
    /// Subtracts the timestamp from DateTime.UtcNow and truncates to the largest fitting unit: 45 s
    /// gives "45s ago", 125 s gives "2m ago", and 3 h 59 m gives "3h ago". Hours are the last unit,
    /// so 50 hours shows as "50h ago".
    /// </summary>
    private static string FormatAge(DateTime timestamp)
    {
        var age = DateTime.UtcNow - timestamp;
        if (age.TotalSeconds < 60) return $"{(int)age.TotalSeconds}s ago";
        if (age.TotalMinutes < 60) return $"{(int)age.TotalMinutes}m ago";
        return $"{(int)age.TotalHours}h ago";
    }

    /// <summary>
    /// Stops further timer ticks from calling LoadAgentsAsync after the page is gone.
    /// </summary>
    public void Dispose() => _refreshTimer?.Dispose();

    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}
