/*
 * Shows the event timeline of one focus, fetched from IUiFocusService with filters the user edits
 * in a bar above the list. LoadAsync is the single fetch path: initialization, a route change to
 * another FocusKey, and the Refresh and Apply buttons all run it. It sets _loading and _error
 * around the call, so each render shows a loading bar, an error card, an empty state or the entry
 * list. Editing a filter only updates a field, and nothing is fetched again until Apply or
 * Refresh. Each row can be expanded to show its payload, tracked by a string key in _expanded, and
 * rows carrying a trace id link out to Tempo through a Grafana explore URL.
 */
using System.Globalization;
using System.Web;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Page for `/focus/{FocusKey}/timeline`. Reads from IUiFocusService::GetTimelineAsync,
/// which returns a chronologically-ordered event stream of the focus with an optional
/// committed snapshot marker. The OTel trace_id pill links into Tempo via the Grafana proxy.
///
/// Tempo URL pattern:
///   /grafana/explore?orgId=1&amp;left=["now-1h","now","tempo",{"queryType":"traceql","query":"&lt;trace_id&gt;"}]
/// </summary>
[Authorize]
[Route("/focus/{FocusKey}/timeline")]
public class FocusTimeline : ComponentBase
{
    [Inject] private ILogger<FocusTimeline> Logger { get; set; } = default!;
    /// <summary>
    /// Read only by TempoUrl, for the Grafana base address.
    /// </summary>
    [Inject] private IConfiguration Config { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IUiFocusService FocusService { get; set; } = default!;

    [Parameter] public string FocusKey { get; set; } = "";

    /// <summary>
    /// Null until a fetch returns a timeline. A failed fetch keeps the previous value, but _error
    /// takes priority in the render, so the old list is hidden.
    /// </summary>
    private UiFocusTimeline? _timeline;
    /// <summary>
    /// True only while LoadAsync awaits the service. It disables both fetch buttons and replaces
    /// the body with the loading bar.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Message of the last failed fetch. LoadAsync clears it at the start of every attempt.
    /// </summary>
    private string? _error;

    // Filter state — bound to the input chips.
    private string? _agentFilter;
    /// <summary>
    /// Passed as the fetch limit. The number input below offers 50 to 5000 in steps of 50, and the
    /// value reaches the service only when LoadAsync next runs.
    /// </summary>
    private int _limit = 500;
    /// <summary>
    /// When true, the service is asked to leave out inference entries. The toggle span flips it on
    /// click.
    /// </summary>
    private bool _excludeInference;

    // Expanded entries set — set of (timestamp-ticks + source + type + span/run id) string keys.
    private readonly HashSet<string> _expanded = [];

    /// <summary>
    /// Each integer argument is a sequence number that Blazor uses to diff one render against the
    /// next, so the numbers must stay fixed literals. Rows inside the foreach reuse the same
    /// numbers for every entry.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment title = titleBuilder =>
        {
            titleBuilder.AddContent(2, "Timeline: ");
            titleBuilder.AddContent(3, FocusKey);
        };

        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", title);
        builder.CloseComponent();
        builder.AddMarkupContent(4, "\r\n\r\n");

        // PageBar actions: a Back link to the focus route, which the Focus page redirects to the
        // landscape view, and a Refresh button that reruns LoadAsync with the current filters.
        RenderFragment actions = actionsBuilder =>
        {
            actionsBuilder.OpenElement(9, "a");
            actionsBuilder.AddAttribute(10, "class", "btn");
            actionsBuilder.AddAttribute(11, "href", "/focus/" + FocusKey);
            actionsBuilder.OpenComponent<GfIcon>(12);
            actionsBuilder.AddComponentParameter(13, "Name", "chevL");
            actionsBuilder.AddComponentParameter(14, "Size", 13);
            actionsBuilder.CloseComponent();
            actionsBuilder.AddContent(15, " Back");
            actionsBuilder.CloseElement();
            actionsBuilder.AddMarkupContent(16, "\r\n        ");
            actionsBuilder.OpenElement(17, "button");
            actionsBuilder.AddAttribute(18, "class", "btn");
            actionsBuilder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
            actionsBuilder.AddAttribute(20, "disabled", _loading);
            actionsBuilder.OpenComponent<GfIcon>(21);
            actionsBuilder.AddComponentParameter(22, "Name", "refresh");
            actionsBuilder.AddComponentParameter(23, "Size", 13);
            actionsBuilder.CloseComponent();
            actionsBuilder.AddContent(24, " Refresh");
            actionsBuilder.CloseElement();
        };

        builder.OpenComponent<PageBar>(5);
        builder.AddComponentParameter(6, "Title", "Timeline — " + FocusKey);
        builder.AddComponentParameter(7, "Crumb", "Focus");
        builder.AddAttribute(8, "Actions", actions);
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\r\n");

        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "page-body");

        // Filter bar
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "card");
        builder.AddAttribute(30, "style", "padding:12px;margin-bottom:16px;display:flex;gap:8px;align-items:center;flex-wrap:wrap");

        builder.OpenElement(31, "input");
        builder.AddAttribute(32, "class", "input");
        builder.AddAttribute(33, "style", "width:240px");
        builder.AddAttribute(34, "placeholder", "Agent ID — filter inference");
        builder.AddAttribute(35, "value", BindConverter.FormatValue(_agentFilter));
        // The binder writes the typed text into _agentFilter on change. The fetch reads that value
        // only on the next Apply or Refresh.
        builder.AddAttribute(36, "onchange", EventCallback.Factory.CreateBinder(
            this, (string? value) => _agentFilter = value, _agentFilter));
        // Marks value as the attribute the preceding onchange binder updates, so the renderer
        // treats the browser's edited value and the field as one.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(37, "\r\n        ");

        builder.OpenElement(38, "input");
        builder.AddAttribute(39, "class", "input w-110");
        builder.AddAttribute(40, "type", "number");
        builder.AddAttribute(41, "min", "50");
        builder.AddAttribute(42, "max", "5000");
        builder.AddAttribute(43, "step", "50");
        builder.AddAttribute(44, "value", BindConverter.FormatValue(_limit, CultureInfo.InvariantCulture));
        // Formatting and parsing both use the invariant culture, so the number round-trips the
        // same way whatever the current culture is.
        builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(
            this, (int value) => _limit = value, _limit, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\r\n        ");

        builder.OpenElement(47, "label");
        builder.AddAttribute(48, "class", "row");
        builder.AddAttribute(49, "style", "gap:6px;cursor:pointer");
        builder.OpenElement(50, "span");
        // The on class gives the toggle its active look. A click only flips the field, and the
        // filter takes effect at the next fetch.
        builder.AddAttribute(51, "class", "toggle " + (_excludeInference ? "on" : ""));
        builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
            this, () => _excludeInference = !_excludeInference));
        builder.CloseElement();
        builder.AddMarkupContent(53, "\r\n            ");
        builder.AddMarkupContent(54, "<span class=\"fs-12\">Events only (no inference)</span>");
        builder.CloseElement();
        builder.AddMarkupContent(55, "\r\n        ");

        // Apply is the main way filter edits reach the service, because it runs the same LoadAsync
        // as Refresh.
        builder.OpenElement(56, "button");
        builder.AddAttribute(57, "class", "btn accent");
        builder.AddAttribute(58, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        builder.AddAttribute(59, "disabled", _loading);
        builder.OpenComponent<GfIcon>(60);
        builder.AddComponentParameter(61, "Name", "search");
        builder.AddComponentParameter(62, "Size", 13);
        builder.CloseComponent();
        builder.AddContent(63, " Apply");
        builder.CloseElement();

        builder.CloseElement();

        // Exactly one body state renders, in this priority: loading bar, error card, empty state,
        // then the timeline.
        if (_loading)
        {
            builder.AddMarkupContent(64, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
        }
        else if (_error != null)
        {
            builder.OpenElement(65, "div");
            builder.AddAttribute(66, "class", "card");
            builder.AddAttribute(67, "style", "padding:14px;color:var(--danger-text)");
            builder.AddContent(68, _error);
            builder.CloseElement();
        }
        else if (_timeline == null)
        {
            // Reached when a fetch completed without error but the service returned null.
            builder.OpenComponent<GfEmptyState>(69);
            builder.AddComponentParameter(70, "Icon", "audit");
            builder.AddComponentParameter(71, "Message", "No data.");
            builder.AddComponentParameter(72, "Hint", "No timeline is available for this focus yet — press Refresh once an agent has joined.");
            builder.CloseComponent();
        }
        else
        {
            var snapshot = _timeline.Snapshot;
            if (snapshot != null)
            {
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "card");
                builder.AddAttribute(75, "style", "padding:12px 14px;margin-bottom:14px;border-left:3px solid var(--success)");

                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "row");
                builder.AddAttribute(78, "style", "gap:8px");
                builder.OpenComponent<GfIcon>(79);
                builder.AddComponentParameter(80, "Name", "archive");
                builder.AddComponentParameter(81, "Size", 14);
                builder.CloseComponent();
                builder.AddMarkupContent(82, "\r\n                    ");
                builder.OpenElement(83, "span");
                builder.AddAttribute(84, "style", "font-weight:600;font-size:13px");
                builder.AddMarkupContent(85, "\r\n                        Committed snapshot — ");
                // Shows at most the first eight characters of the snapshot id. Math.Min keeps
                // Substring in range, so a five-character id is shown whole.
                builder.AddContent(86, snapshot.SnapshotId.Substring(0, Math.Min(8, snapshot.SnapshotId.Length)));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(87, "\r\n                ");

                builder.OpenElement(88, "div");
                builder.AddAttribute(89, "class", "muted mono");
                builder.AddAttribute(90, "style", "font-size:11px;margin-top:3px");
                builder.AddContent(91, snapshot.CommittedAt.ToLocalTime().ToString("u"));
                builder.AddMarkupContent(92, " · by ");
                builder.AddContent(93, snapshot.CommittedBy);
                builder.AddMarkupContent(94, " · ");
                builder.AddContent(95, snapshot.ItemCount);
                builder.AddMarkupContent(96, " items\r\n                ");
                builder.CloseElement();

                if (!string.IsNullOrEmpty(snapshot.Synthesis))
                {
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "style", "font-size:12px;color:var(--text-2);margin-top:6px;line-height:1.5");
                    builder.AddContent(99, snapshot.Synthesis);
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.OpenElement(100, "div");
            builder.AddAttribute(101, "class", "uppercase-label mb-8");
            // Builds the plural from "entr" plus "y" or "ies": 1 gives "1 entry", while 0 or 3
            // give "entries". The truncated note appears only when the service sets Truncated.
            builder.AddContent(102, _timeline.Entries.Count);
            builder.AddContent(103, " entr");
            builder.AddContent(104, _timeline.Entries.Count == 1 ? "y" : "ies");
            builder.AddContent(105, _timeline.Truncated ? " · truncated — increase limit" : "");
            builder.CloseElement();

            if (_timeline.Entries.Count == 0)
            {
                builder.OpenComponent<GfEmptyState>(106);
                builder.AddComponentParameter(107, "Icon", "bolt");
                builder.AddComponentParameter(108, "Message", "No timeline entries yet.");
                builder.AddComponentParameter(109, "Hint", "Connect an agent driver via focus_join to start producing events.");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenElement(110, "div");
                builder.AddAttribute(111, "class", "card p-0");
                // Rows keep the order the service returned. Each row's click lambda captures its
                // own entry, because foreach gives a fresh variable on every iteration.
                foreach (var entry in _timeline.Entries)
                {
                    builder.OpenElement(112, "div");
                    // RowStyle adds a green left border to snapshot entries only.
                    builder.AddAttribute(113, "style", "border-bottom:1px solid var(--divider);padding:8px 12px;" + RowStyle(entry));

                    builder.OpenElement(114, "div");
                    builder.AddAttribute(115, "class", "row");
                    builder.AddAttribute(116, "style", "gap:8px;flex-wrap:wrap");

                    builder.OpenElement(117, "span");
                    // SourceVar names a CSS variable, so an Inference entry gets
                    // color:var(--info-text).
                    builder.AddAttribute(118, "style", "color:var(--" + SourceVar(entry.Source) + ");display:flex");
                    builder.OpenComponent<GfIcon>(119);
                    builder.AddComponentParameter(120, "Name", SourceIcon(entry.Source));
                    builder.AddComponentParameter(121, "Size", 13);
                    builder.CloseComponent();
                    builder.CloseElement();
                    builder.AddMarkupContent(122, "\r\n                            ");

                    builder.OpenElement(123, "span");
                    builder.AddAttribute(124, "class", "mono");
                    builder.AddAttribute(125, "style", "font-size:11px;color:var(--text-3);min-width:96px");
                    builder.AddContent(126, entry.Timestamp.ToLocalTime().ToString("HH:mm:ss.fff"));
                    builder.CloseElement();
                    builder.AddMarkupContent(127, "\r\n                            ");

                    builder.OpenElement(128, "span");
                    builder.AddAttribute(129, "class", "chip " + SourceChip(entry.Source));
                    builder.AddContent(130, entry.Source);
                    builder.CloseElement();
                    builder.AddMarkupContent(131, "\r\n                            ");

                    builder.OpenElement(132, "span");
                    builder.AddAttribute(133, "style", "font-weight:600;font-size:12px;flex:1");
                    builder.AddContent(134, entry.Type);
                    builder.CloseElement();

                    if (!string.IsNullOrEmpty(entry.AgentId))
                    {
                        builder.OpenElement(135, "span");
                        builder.AddAttribute(136, "class", "tag");
                        builder.AddContent(137, entry.AgentId);
                        builder.CloseElement();
                    }

                    if (!string.IsNullOrEmpty(entry.OtelTraceId))
                    {
                        builder.OpenElement(138, "a");
                        builder.AddAttribute(139, "class", "btn btn-sm btn-icon ghost");
                        builder.AddAttribute(140, "href", TempoUrl(entry.OtelTraceId));
                        builder.AddAttribute(141, "target", "_blank");
                        builder.AddAttribute(142, "rel", "noopener");
                        // The tooltip shows at most 16 characters of the trace id and always ends
                        // with an ellipsis, even for a shorter id.
                        builder.AddAttribute(143, "title", "trace " + entry.OtelTraceId.Substring(0, Math.Min(16, entry.OtelTraceId.Length)) + "…");
                        builder.OpenComponent<GfIcon>(144);
                        builder.AddComponentParameter(145, "Name", "external");
                        builder.AddComponentParameter(146, "Size", 11);
                        builder.CloseComponent();
                        builder.CloseElement();
                    }

                    builder.OpenElement(147, "button");
                    builder.AddAttribute(148, "class", "btn btn-sm btn-icon ghost");
                    // Because the callback is created with this as receiver, the component
                    // re-renders after the toggle, which flips the chevron and shows or hides the
                    // payload.
                    builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                        this, () => ToggleExpanded(entry)));
                    builder.OpenComponent<GfIcon>(150);
                    builder.AddComponentParameter(151, "Name", IsExpanded(entry) ? "chevD" : "chevR");
                    builder.AddComponentParameter(152, "Size", 11);
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();

                    // The payload block appears only when the payload is non-null and non-empty.
                    // An expanded entry without a payload changes only its chevron.
                    if (IsExpanded(entry))
                    {
                        var payload = entry.Payload;
                        if (payload != null && payload.Count > 0)
                        {
                            builder.OpenElement(153, "pre");
                            builder.AddAttribute(154, "class", "code");
                            builder.AddAttribute(155, "style", "margin:6px 0 0 28px;font-size:11px;white-space:pre-wrap;word-break:break-word");
                            builder.AddContent(156, FormatPayload(payload));
                            builder.CloseElement();
                        }
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Recording the key here means OnParametersSetAsync, which Blazor runs right after
        // initialization, sees no change and does not fetch a second time.
        _loadedFocusKey = FocusKey;
        await LoadAsync();
    }

    private string? _loadedFocusKey;

    protected override async Task OnParametersSetAsync()
    {
        // The component is reused when only the route's FocusKey changes, so reload for the new focus.
        if (FocusKey == _loadedFocusKey) return;
        _loadedFocusKey = FocusKey;
        // Expanded keys refer to the previous focus's entries, so they are dropped before loading.
        // The filter fields carry over to the new focus.
        _expanded.Clear();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // StateHasChanged renders the loading state and disabled buttons before the service call
        // begins.
        _loading = true;
        _error = null;
        StateHasChanged();
        try
        {
            // A blank or whitespace-only agent filter is sent as null rather than as the blank
            // text.
            _timeline = await FocusService.GetTimelineAsync(
                FocusKey,
                from: null,
                until: null,
                limit: _limit,
                agentId: string.IsNullOrWhiteSpace(_agentFilter) ? null : _agentFilter,
                excludeInference: _excludeInference);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Timeline fetch failed for focus {FocusKey}", FocusKey);
            // The raw exception message becomes the text of the error card.
            _error = ex.Message;
        }
        finally
        {
            // Running in finally resets _loading after both success and failure, which re-enables
            // the buttons.
            _loading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// For an Event entry of type "x" with no span id and RunId "r1", the key is
    /// "&lt;ticks&gt;:Event:x:r1". Two entries with equal ticks, source and type and no ids share a
    /// key, so they expand and collapse together.
    /// </summary>
    private string EntryKey(UiFocusTimelineEntry e)
        => $"{e.Timestamp.Ticks}:{e.Source}:{e.Type}:{e.OtelSpanId ?? e.RunId ?? ""}";

    private bool IsExpanded(UiFocusTimelineEntry e) => _expanded.Contains(EntryKey(e));

    private void ToggleExpanded(UiFocusTimelineEntry e)
    {
        var key = EntryKey(e);
        // HashSet.Add returns false when the key is already present. In that case the key is
        // removed, so each call toggles membership.
        if (!_expanded.Add(key)) _expanded.Remove(key);
    }

    // ---- helpers --------------------------------------------------------

    private static string SourceIcon(UiFocusTimelineSource s) => s switch
    {
        UiFocusTimelineSource.Event => "bolt",
        UiFocusTimelineSource.Inference => "spark",
        UiFocusTimelineSource.Snapshot => "archive",
        _ => "audit",
    };

    /// <summary>
    /// This switch and SourceVar map each source to a chip class and a color variable. Any unlisted
    /// source gets the neutral defaults "line" and "text-3".
    /// </summary>
    private static string SourceChip(UiFocusTimelineSource s) => s switch
    {
        UiFocusTimelineSource.Event => "accent",
        UiFocusTimelineSource.Inference => "info",
        UiFocusTimelineSource.Snapshot => "success",
        _ => "line",
    };

    private static string SourceVar(UiFocusTimelineSource s) => s switch
    {
        UiFocusTimelineSource.Event => "accent-text",
        UiFocusTimelineSource.Inference => "info-text",
        UiFocusTimelineSource.Snapshot => "success-text",
        _ => "text-3",
    };

    private static string RowStyle(UiFocusTimelineEntry e) => e.Source switch
    {
        UiFocusTimelineSource.Snapshot => "border-left:3px solid var(--success)",
        _ => "",
    };

    /// <summary>Build a Tempo TraceQL deep-link via the Grafana proxy.</summary>
    private string TempoUrl(string traceId)
    {
        // Grafana's explore URL is a JSON-encoded tuple of [timeRange, timeRangeTo, datasource, query].
        var proxyBase = Config["Mcp:GrafanaBaseUrl"] ?? "https://app.example/grafana";
        // Doubled braces are literal braces in the interpolation, so the result is a JSON array
        // ending in the TraceQL query object that carries the trace id. The time range is fixed to
        // the last hour.
        var leftJson = $"[\"now-1h\",\"now\",\"tempo\",{{\"queryType\":\"traceql\",\"query\":\"{traceId}\"}}]";
        // UrlEncode percent-escapes the brackets, quotes and commas so the whole array travels as
        // the single left query parameter.
        var encoded = HttpUtility.UrlEncode(leftJson);
        return $"{proxyBase}/explore?orgId=1&left={encoded}";
    }

    /// <summary>Render a payload dictionary as nicely-formatted key: value lines.</summary>
    private static string FormatPayload(IReadOnlyDictionary<string, object> payload)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (k, v) in payload)
        {
            // Null values are skipped. Every other pair becomes a "key: value" line using the
            // value's ToString.
            if (v is null) continue;
            sb.Append(k).Append(": ").Append(v).AppendLine();
        }
        // TrimEnd drops the trailing newline. Callers pass only non-empty payloads, so "(empty)"
        // appears only when every value is null.
        return sb.Length > 0 ? sb.ToString().TrimEnd() : "(empty)";
    }
}
