/*
 * Renders a collapsible card that reports recent heartbeat triage results from IUiHeartbeatService
 * and lets the user publish a test event through it. The render tree is written by hand. The
 * header row with its refresh and expand buttons is always built, while the error banner, tier
 * histogram, recent-triage table, simulator form and silent-drift table are built only while _open
 * is true. Opening through Toggle runs LoadAsync, which fills _memory, _histogram and _silent
 * together, and starts a 15-second timer that keeps reloading until the panel is collapsed or the
 * component is disposed. SimulateAsync sends the form fields, then schedules one more LoadAsync
 * 2.5 seconds later so the new event can appear. The _loading flag keeps loads from overlapping.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using ValraVan.UI.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

#nullable disable

namespace ValraVan.UI.Components.Shared;

/// <summary>
/// Heartbeat-memory observability panel. Shows what the heartbeat triage has been
/// deciding recently, the silent-tier drift of the last 24 hours, and a form to
/// simulate events through the live classifier.
/// </summary>
[Authorize]
public class HeartbeatPanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Read only in OnInitialized, so changing this parameter after the first render neither opens
    /// nor closes the panel.
    /// </summary>
    [Parameter] public bool DefaultOpen { get; set; }

    /// <summary>
    /// Only used to log load failures at debug level; the user sees them through _lastError
    /// instead.
    /// </summary>
    [Inject] private ILogger<HeartbeatPanel> Logger { get; set; } = default!;
    /// <summary>
    /// Shows the success and failure toasts from SimulateAsync; load failures raise no toast.
    /// </summary>
    [Inject] private GfToastService Toasts { get; set; } = default!;
    /// <summary>
    /// Source of all three reads in LoadAsync and the target of the simulated event.
    /// </summary>
    [Inject] private IUiHeartbeatService Heartbeat { get; set; } = default!;

    /// <summary>
    /// Decides whether the body is built; only Toggle flips it, and the refresh timer lives exactly
    /// as long as it stays true after a Toggle.
    /// </summary>
    private bool _open;
    /// <summary>
    /// True while LoadAsync runs; a second call made meanwhile returns at once, and the refresh
    /// button is disabled.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while SimulateAsync waits on the service; it disables the fire button and switches its
    /// label.
    /// </summary>
    private bool _simulating;
    /// <summary>
    /// Message of the latest load or simulate failure, null when there is none. LoadAsync clears it
    /// at its start, so a simulate error stays visible until the next load.
    /// </summary>
    private string? _lastError;

    /// <summary>
    /// Null until a load has succeeded, which the recent-triage section tells apart from a loaded
    /// but empty list.
    /// </summary>
    private List<UiHeartbeatMemoryEntry>? _memory;
    private UiHeartbeatHistogram? _histogram;
    /// <summary>
    /// Null until a load succeeds; the silent-drift section shows Loading… for null, so it keeps
    /// showing that after a failed first load.
    /// </summary>
    private List<UiSilentEventBucket>? _silent;
    /// <summary>
    /// Empty string means all sources; otherwise only buckets whose Source equals it exactly are
    /// shown.
    /// </summary>
    private string _silentSourceFilter = string.Empty;

    // Simulator state — kept here so the form survives collapsing the panel.
    private string _simSource = "simulate";
    private string _simType = "manual";
    private string _simSummary = "";
    private string _simPriority = "high";
    /// <summary>
    /// Nullable because the binder writes back whatever the input holds; SimulateAsync sends blank
    /// or whitespace values as null.
    /// </summary>
    private string? _simEntityKey = "";
    private string? _simEntityTitle = "";
    /// <summary>
    /// Kept even when the key is cleared and the checkbox is hidden, and still sent with the
    /// request.
    /// </summary>
    private bool _simAllowOverwrite;
    private string _simAttachmentUrl = "";

    /// <summary>
    /// Re-filters on every read, and BuildRenderTree reads it three times per render. With no
    /// filter it returns _silent itself; with a filter it builds a new list. For example, buckets
    /// from sources a, b, a filtered to a give two rows.
    /// </summary>
    private List<UiSilentEventBucket> FilteredSilent =>
        _silent is null ? [] :
        string.IsNullOrEmpty(_silentSourceFilter) ? _silent :
            _silent.Where(b => b.Source == _silentSourceFilter).ToList();

    /// <summary>
    /// Only sets the flag: no load runs and no timer starts here. A panel that starts open shows
    /// its no-data and Loading… placeholders until the refresh button is pressed or the panel is
    /// collapsed and reopened.
    /// </summary>
    protected override void OnInitialized() => _open = DefaultOpen;

    /// <summary>
    /// Sequence numbers are constant per call site, which Blazor's diffing relies on to match
    /// frames between renders, and they repeat for every item inside loops. New markup needs fresh
    /// numbers; shifting the existing ones would break that matching.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card");
        builder.AddAttribute(2, "style", "padding:12px 14px;margin-bottom:12px");

        // Header row
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "row");
        builder.AddAttribute(5, "style", "gap:10px");
        builder.OpenComponent<GfIcon>(6);
        builder.AddComponentParameter(7, "Name", "bolt");
        builder.AddComponentParameter(8, "Size", 14);
        builder.CloseComponent();
        builder.AddMarkupContent(9, "\n        ");
        builder.AddMarkupContent(10, "<span style=\"font-size:13px;font-weight:600\">Heartbeat triage</span>");
        // The error chip sits in the header, so a failure is visible even while the body is
        // collapsed.
        if (_lastError != null)
        {
            builder.AddMarkupContent(11, "<span class=\"chip danger\">error</span>");
        }
        builder.AddMarkupContent(12, "<div class=\"spacer\"></div>\n        ");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "btn btn-sm btn-icon ghost");
        // Refresh also works while collapsed; it reloads data that shows once the panel opens, but
        // it starts no timer.
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadAsync));
        // Disabled while a load is in progress; LoadAsync's own guard covers timer ticks and the
        // delayed load after a simulation.
        builder.AddAttribute(16, "disabled", _loading);
        builder.OpenComponent<GfIcon>(17);
        builder.AddComponentParameter(18, "Name", "refresh");
        builder.AddComponentParameter(19, "Size", 13);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");
        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "btn btn-sm btn-icon ghost");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.OpenComponent<GfIcon>(24);
        builder.AddComponentParameter(25, "Name", _open ? "chevD" : "chevR");
        builder.AddComponentParameter(26, "Size", 13);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "style", "margin-top:10px");

            if (_lastError != null)
            {
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "banner danger mb-10");
                builder.OpenElement(31, "span");
                builder.AddAttribute(32, "class", "icon");
                builder.OpenComponent<GfIcon>(33);
                builder.AddComponentParameter(34, "Name", "alert");
                builder.AddComponentParameter(35, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n                    ");
                builder.OpenElement(37, "div");
                builder.AddContent(38, _lastError);
                builder.CloseElement();
                builder.CloseElement();
            }

            // Tier histogram
            if (_histogram is { Total: > 0 })
            {
                // Built only when a histogram with a positive Total has loaded, and each tier chip
                // only when its count is above zero. The chip classes match TierChip's mapping.
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "row");
                builder.AddAttribute(41, "style", "gap:8px;margin-bottom:12px;flex-wrap:wrap");
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "class", "muted fs-11");
                builder.AddContent(44, "Last ");
                builder.AddContent(45, _histogram.Total);
                builder.AddContent(46, " triages:");
                builder.CloseElement();
                if (_histogram.Silent > 0)
                {
                    builder.OpenElement(47, "span");
                    builder.AddAttribute(48, "class", "chip line");
                    builder.AddContent(49, _histogram.Silent);
                    builder.AddContent(50, " silent");
                    builder.CloseElement();
                }
                if (_histogram.Note > 0)
                {
                    builder.OpenElement(51, "span");
                    builder.AddAttribute(52, "class", "chip warn");
                    builder.AddContent(53, _histogram.Note);
                    builder.AddContent(54, " note");
                    builder.CloseElement();
                }
                if (_histogram.Escalate > 0)
                {
                    builder.OpenElement(55, "span");
                    builder.AddAttribute(56, "class", "chip danger");
                    builder.AddContent(57, _histogram.Escalate);
                    builder.AddContent(58, " escalate");
                    builder.CloseElement();
                }
                if (_histogram.Unknown > 0)
                {
                    builder.OpenElement(59, "span");
                    builder.AddAttribute(60, "class", "chip info");
                    builder.AddContent(61, _histogram.Unknown);
                    builder.AddContent(62, " unknown");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(63, "div");
            builder.AddAttribute(64, "style", "display:grid;grid-template-columns:1.4fr 1fr;gap:16px");

            // Recent triages
            builder.OpenElement(65, "div");
            builder.AddMarkupContent(66, "<div class=\"muted\" style=\"font-size:11px;margin-bottom:6px\">\n                        Recent triages (most relevant first to the rerank model). Window is global per process, capped at 50 entries.\n                    </div>");
            // A null list during a load matches none of the three branches, so this area stays
            // empty during the first load. Later reloads replace the list only on success, so the
            // old table stays up meanwhile.
            if (_memory == null && !_loading)
            {
                builder.AddMarkupContent(67, "<div class=\"muted fs-11\">No data — expand the panel to load, or wait for the next pulse.</div>");
            }
            else if (_memory != null && _memory.Count == 0)
            {
                builder.AddMarkupContent(68, "<div class=\"muted fs-11\">Memory window is empty. The first pulse populates this within a minute.</div>");
            }
            else if (_memory != null)
            {
                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "card p-0");
                builder.OpenElement(71, "table");
                builder.AddAttribute(72, "class", "table");
                builder.AddMarkupContent(73, "<thead><tr><th class=\"w-90\">Tier</th><th>Summary</th><th style=\"width:70px\">Age</th></tr></thead>\n                                ");
                builder.OpenElement(74, "tbody");
                // Rows come in the order the service returns them; nothing here sorts them.
                foreach (var entry in _memory)
                {
                    builder.OpenElement(75, "tr");
                    builder.OpenElement(76, "td");
                    builder.OpenElement(77, "span");
                    // TierChip supplies the colour class, so tiers outside the three known names
                    // still render, with the info style.
                    builder.AddAttribute(78, "class", "chip " + TierChip(entry.Tier));
                    builder.AddContent(79, entry.Tier);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(80, "\n                                            ");
                    builder.OpenElement(81, "td");
                    builder.AddContent(82, entry.Summary);
                    builder.CloseElement();
                    builder.AddMarkupContent(83, "\n                                            ");
                    builder.OpenElement(84, "td");
                    builder.AddAttribute(85, "class", "muted mono fs-11");
                    builder.AddContent(86, FormatAge(entry.At));
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(87, "\n\n                ");

            // Simulator
            builder.OpenElement(88, "div");
            builder.AddMarkupContent(89, "<div class=\"muted\" style=\"font-size:11px;margin-bottom:6px\">\n                        Simulate an event to drive the note / escalate paths through the live chat classifier.\n                        The published event reuses the same handler as periodic pulses.\n                    </div>\n                    ");
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "col");
            builder.AddAttribute(92, "style", "gap:8px");

            builder.OpenElement(93, "input");
            builder.AddAttribute(94, "class", "input");
            builder.AddAttribute(95, "placeholder", "Source");
            builder.AddAttribute(96, "value", BindConverter.FormatValue(_simSource));
            // The binder fires on change, not on each keystroke, so the field updates when the
            // input commits its value, typically on blur. SetUpdatesAttributeName tells the
            // renderer which attribute the event writes, so it keeps that attribute in sync.
            builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder(this, value => _simSource = value, _simSource));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(98, "\n                        ");

            builder.OpenElement(99, "input");
            builder.AddAttribute(100, "class", "input");
            builder.AddAttribute(101, "placeholder", "Event type");
            builder.AddAttribute(102, "value", BindConverter.FormatValue(_simType));
            builder.AddAttribute(103, "onchange", EventCallback.Factory.CreateBinder(this, value => _simType = value, _simType));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n                        ");

            builder.OpenElement(105, "textarea");
            builder.AddAttribute(106, "class", "input");
            builder.AddAttribute(107, "placeholder", "Summary");
            builder.AddAttribute(108, "style", "height:auto;min-height:54px;padding:6px 10px;resize:vertical");
            builder.AddAttribute(109, "value", BindConverter.FormatValue(_simSummary));
            // Because this binds on change, the fire button below stays disabled after a summary
            // is typed, until the textarea commits its value.
            builder.AddAttribute(110, "onchange", EventCallback.Factory.CreateBinder(this, value => _simSummary = value, _simSummary));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(111, "\n                        ");

            builder.OpenElement(112, "select");
            builder.AddAttribute(113, "class", "input select");
            // The four options are the only Priority values the form can send; the field starts at
            // high.
            builder.AddAttribute(114, "value", BindConverter.FormatValue(_simPriority));
            builder.AddAttribute(115, "onchange", EventCallback.Factory.CreateBinder(this, value => _simPriority = value, _simPriority));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(116, "option");
            builder.AddAttribute(117, "value", "low");
            builder.AddContent(118, "low");
            builder.CloseElement();
            builder.AddMarkupContent(119, "\n                            ");
            builder.OpenElement(120, "option");
            builder.AddAttribute(121, "value", "normal");
            builder.AddContent(122, "normal");
            builder.CloseElement();
            builder.AddMarkupContent(123, "\n                            ");
            builder.OpenElement(124, "option");
            builder.AddAttribute(125, "value", "high");
            builder.AddContent(126, "high");
            builder.CloseElement();
            builder.AddMarkupContent(127, "\n                            ");
            builder.OpenElement(128, "option");
            builder.AddAttribute(129, "value", "critical");
            builder.AddContent(130, "critical");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(131, "\n                        ");

            builder.OpenElement(132, "input");
            builder.AddAttribute(133, "class", "input");
            builder.AddAttribute(134, "placeholder", "Entity key (e.g. github:pr:o/r#7) — a keyed event becomes a note; leave empty + critical to escalate");
            builder.AddAttribute(135, "value", BindConverter.FormatValue(_simEntityKey));
            builder.AddAttribute(136, "onchange", EventCallback.Factory.CreateBinder(this, value => _simEntityKey = value, _simEntityKey));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(137, "\n                        ");

            builder.OpenElement(138, "input");
            builder.AddAttribute(139, "class", "input");
            builder.AddAttribute(140, "placeholder", "Entity title (optional — what a note embeds)");
            builder.AddAttribute(141, "value", BindConverter.FormatValue(_simEntityTitle));
            builder.AddAttribute(142, "onchange", EventCallback.Factory.CreateBinder(this, value => _simEntityTitle = value, _simEntityTitle));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();

            // Re-evaluated on each render, so the checkbox appears once the key field commits a
            // non-blank value and disappears when the key is blanked.
            if (!string.IsNullOrWhiteSpace(_simEntityKey))
            {
                builder.OpenElement(143, "label");
                builder.AddAttribute(144, "class", "muted");
                builder.AddAttribute(145, "style", "display:flex;align-items:center;gap:6px;font-size:12px");
                builder.OpenElement(146, "input");
                builder.AddAttribute(147, "type", "checkbox");
                builder.AddAttribute(148, "checked", BindConverter.FormatValue(_simAllowOverwrite));
                builder.AddAttribute(149, "onchange", EventCallback.Factory.CreateBinder(this, value => _simAllowOverwrite = value, _simAllowOverwrite));
                builder.SetUpdatesAttributeName("checked");
                builder.CloseElement();
                builder.AddMarkupContent(150, "\n                                Overwrite the existing experience for this key, if one exists\n                            ");
                builder.CloseElement();
            }

            builder.OpenElement(151, "input");
            builder.AddAttribute(152, "class", "input");
            builder.AddAttribute(153, "placeholder", "Attachment image URL (optional)");
            builder.AddAttribute(154, "value", BindConverter.FormatValue(_simAttachmentUrl));
            builder.AddAttribute(155, "onchange", EventCallback.Factory.CreateBinder(this, value => _simAttachmentUrl = value, _simAttachmentUrl));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(156, "\n                        ");

            builder.OpenElement(157, "button");
            builder.AddAttribute(158, "class", "btn accent");
            builder.AddAttribute(159, "style", "width:100%;justify-content:center");
            builder.AddAttribute(160, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SimulateAsync));
            // Mirrors the guard at the top of SimulateAsync; both treat a whitespace-only summary
            // as empty.
            builder.AddAttribute(161, "disabled", _simulating || string.IsNullOrWhiteSpace(_simSummary));
            builder.OpenComponent<GfIcon>(162);
            builder.AddComponentParameter(163, "Name", "send");
            builder.AddComponentParameter(164, "Size", 13);
            builder.CloseComponent();
            builder.AddContent(165, " ");
            builder.AddContent(166, _simulating ? "Firing…" : "Fire event");
            builder.CloseElement();
            builder.AddMarkupContent(167, "\n                        ");
            builder.AddMarkupContent(168, "<div class=\"muted\" style=\"font-size:10.5px;line-height:1.5\">\n                            Tip: try a security advisory (\"Critical CVE in libssl, exploit released\") for escalate,\n                            a PR-merged (\"PR #42 merged: feature/x\") for note.\n                        </div>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(169, "\n\n            <hr class=\"hr\">\n            ");

            // Silent-tier drift
            builder.OpenElement(170, "div");
            builder.AddAttribute(171, "class", "row");
            builder.AddAttribute(172, "style", "gap:8px;margin-bottom:8px;flex-wrap:wrap");
            builder.OpenComponent<GfIcon>(173);
            builder.AddComponentParameter(174, "Name", "bolt");
            builder.AddComponentParameter(175, "Size", 13);
            builder.CloseComponent();
            builder.AddMarkupContent(176, "\n                ");
            builder.AddMarkupContent(177, "<span style=\"font-size:12px;font-weight:600\">Silent-tier drift (last 24h)</span>");
            // The source picker is built only when buckets exist. Its options are the distinct
            // sources of the loaded buckets, sorted with the default string comparer.
            if (_silent is { Count: > 0 })
            {
                builder.OpenElement(178, "select");
                builder.AddAttribute(179, "class", "input select");
                builder.AddAttribute(180, "style", "max-width:200px;min-width:140px");
                builder.AddAttribute(181, "value", BindConverter.FormatValue(_silentSourceFilter));
                builder.AddAttribute(182, "onchange", EventCallback.Factory.CreateBinder(this, value => _silentSourceFilter = value, _silentSourceFilter));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(183, "option");
                builder.AddAttribute(184, "value");
                builder.AddContent(185, "All sources");
                builder.CloseElement();
                foreach (var source in _silent.Select(b => b.Source).Distinct().OrderBy(s => s))
                {
                    builder.OpenElement(186, "option");
                    builder.AddAttribute(187, "value", source);
                    builder.AddContent(188, source);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.AddMarkupContent(189, "<div class=\"spacer\"></div>");
            if (_silent is { Count: > 0 })
            {
                builder.OpenElement(190, "span");
                builder.AddAttribute(191, "class", "muted fs-11");
                // Totals cover the filtered buckets only. With buckets of counts 3 and 5 from one
                // source and 2 from another, filtering to the first shows 8 silents across 2
                // categories.
                builder.AddContent(192, FilteredSilent.Sum(b => b.Count));
                builder.AddContent(193, " silents across ");
                builder.AddContent(194, FilteredSilent.Count);
                builder.AddMarkupContent(195, " categories\n                    ");
                builder.CloseElement();
            }
            builder.CloseElement();

            // Null means no successful load yet, which includes a load that failed, not only one
            // in progress.
            if (_silent == null)
            {
                builder.AddMarkupContent(196, "<div class=\"muted fs-11\">Loading…</div>");
            }
            else if (_silent.Count == 0)
            {
                builder.AddMarkupContent(197, "<div class=\"muted fs-11\">\n                    No silent events in the window — either traffic was quiet or the table isn't being written to.\n                </div>");
            }
            else
            {
                builder.OpenElement(198, "div");
                builder.AddAttribute(199, "class", "card p-0");
                builder.OpenElement(200, "table");
                builder.AddAttribute(201, "class", "table");
                builder.AddMarkupContent(202, "<thead><tr><th class=\"w-100\">Source</th>\n                                <th class=\"w-140\">Category</th>\n                                <th style=\"width:60px;text-align:right\">Count</th>\n                                <th class=\"w-80\">Latest</th>\n                                <th>Sample summary</th></tr></thead>\n                        ");
                builder.OpenElement(203, "tbody");
                // Rows follow the service's order after filtering. A null Category shows as (none)
                // and an empty SampleSummary as a dash.
                foreach (var bucket in FilteredSilent)
                {
                    builder.OpenElement(204, "tr");
                    builder.OpenElement(205, "td");
                    builder.OpenElement(206, "span");
                    builder.AddAttribute(207, "class", "chip line");
                    builder.AddContent(208, bucket.Source);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(209, "\n                                    ");
                    builder.OpenElement(210, "td");
                    builder.AddContent(211, bucket.Category ?? "(none)");
                    builder.CloseElement();
                    builder.AddMarkupContent(212, "\n                                    ");
                    builder.OpenElement(213, "td");
                    builder.AddAttribute(214, "style", "text-align:right;font-weight:600");
                    builder.AddContent(215, bucket.Count);
                    builder.CloseElement();
                    builder.AddMarkupContent(216, "\n                                    ");
                    builder.OpenElement(217, "td");
                    builder.AddAttribute(218, "class", "muted mono fs-11");
                    builder.AddContent(219, FormatAge(bucket.LatestAt));
                    builder.CloseElement();
                    builder.AddMarkupContent(220, "\n                                    ");
                    builder.OpenElement(221, "td");
                    builder.AddContent(222, string.IsNullOrEmpty(bucket.SampleSummary) ? "—" : bucket.SampleSummary);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Opening loads first and only then starts the timer, so the first tick comes 15 seconds after
    /// the initial load finishes. The ??= keeps a single timer if one already exists. Collapsing
    /// disposes and clears the timer, so the next open creates a fresh one.
    /// </summary>
    private async Task Toggle()
    {
        _open = !_open;
        if (_open)
        {
            await LoadAsync();

            // Live tail: while the panel is open, re-query every 15s so a fresh triage
            // lands without a manual refresh.
            _refreshTimer ??= new System.Threading.Timer(async _ =>
            {
                // The timer callback runs on a thread-pool thread, so InvokeAsync moves LoadAsync
                // onto the component's dispatcher. Any exception it throws is swallowed, and the
                // timer keeps ticking.
                try { await InvokeAsync(LoadAsync); }
                catch { /* next tick retries */ }
            }, null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }
        else
        {
            // Disposing does not wait for a tick already in flight, so one more LoadAsync can
            // still run just after collapsing.
            _refreshTimer?.Dispose();
            _refreshTimer = null;
        }
    }

    /// <summary>
    /// Non-null only while the panel is open after a Toggle; Dispose also releases it.
    /// </summary>
    private System.Threading.Timer? _refreshTimer;

    /// <summary>
    /// Returns at once if a load is already running, so a tick that overlaps a manual refresh is
    /// dropped rather than queued.
    /// </summary>
    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        // Clearing the error first lets a successful retry remove both the banner and the header
        // chip.
        _lastError = null;

        try
        {
            // The three reads run in parallel; the panel renders once all of them have landed.
            var memoryTask = Heartbeat.GetMemoryAsync(25);
            var histTask = Heartbeat.GetHistogramAsync();
            // top: 10 limits the silent-drift table to the buckets the service returns for that
            // top. The source filter and the totals row work only within those, not over every
            // silent event of the 24h window.
            var silentTask = Heartbeat.GetSilentSummaryAsync(hours: 24, top: 10);

            // If any read fails, the awaited WhenAll rethrows a fault. The three assignments are
            // then skipped, and the previously shown data stays on screen beside the error.
            await Task.WhenAll(memoryTask, histTask, silentTask);

            // Result cannot block here because all three tasks have completed; ToList materialises
            // each sequence into the list the render reads.
            _memory = memoryTask.Result.ToList();
            _histogram = histTask.Result;
            _silent = silentTask.Result.ToList();
        }
        catch (Exception ex)
        {
            // Only the message is kept for the banner; the full exception goes to the debug log.
            _lastError = ex.Message;
            Logger.LogDebug(ex, "Heartbeat memory fetch failed");
        }
        finally
        {
            _loading = false;
            // Runs on both success and failure so the cleared flag, new data or error appears.
            // Timer-driven calls are not UI events and would not re-render on their own.
            StateHasChanged();
        }
    }

    private async Task SimulateAsync()
    {
        // Same rule as the fire button's disabled state.
        if (string.IsNullOrWhiteSpace(_simSummary)) return;
        _simulating = true;

        try
        {
            // Blank optional fields become null, so the request carries no value rather than
            // whitespace. Source, EventType and Priority are sent as typed, even when blank.
            var id = await Heartbeat.SimulateAsync(new UiHeartbeatSimulateRequest
            {
                Source = _simSource,
                EventType = _simType,
                Summary = _simSummary,
                Priority = _simPriority,
                EntityKey = string.IsNullOrWhiteSpace(_simEntityKey) ? null : _simEntityKey,
                EntityTitle = string.IsNullOrWhiteSpace(_simEntityTitle) ? null : _simEntityTitle,
                AllowOverwrite = _simAllowOverwrite,
                AttachmentUrl = string.IsNullOrWhiteSpace(_simAttachmentUrl) ? null : _simAttachmentUrl
            });

            // The returned id is used only in this toast.
            Toasts.Add($"Event {id} fired — refreshing memory in 2.5s", "success", 4500);
            // Only the summary is reset, so the other fields stay for the next event and the fire
            // button stays disabled until a new summary is entered. After a failure the summary is
            // kept for a retry.
            _simSummary = "";

            // Fire-and-forget reload whose task is discarded; the 2.5-second delay matches the
            // toast text. If a load is already running at that moment, LoadAsync's guard skips
            // this one, and the event appears at the next timer tick or manual refresh.
            _ = Task.Run(async () =>
            {
                await Task.Delay(2500);
                await InvokeAsync(LoadAsync);
            });
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            // The failure shows in the toast and, through _lastError, in the header chip and the
            // banner.
            Toasts.Add(_lastError, "danger", 4500);
        }
        finally
        {
            _simulating = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Maps a tier name to a chip CSS class; any other value, including null, falls to info.
    /// </summary>
    private static string TierChip(string tier) => tier switch
    {
        "escalate" => "danger",
        "note" => "warn",
        "silent" => "line",
        _ => "info"
    };

    /// <summary>
    /// Truncates to whole units: 90 seconds gives 1m, 3h59m gives 3h and 25 hours gives 1d.
    /// DateTime subtraction ignores Kind, so the value must already be UTC. A future time gives a
    /// negative span shown in seconds, so 5.9 seconds ahead gives -5s.
    /// </summary>
    private static string FormatAge(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        return span.TotalSeconds < 60 ? $"{(int)span.TotalSeconds}s"
             : span.TotalMinutes < 60 ? $"{(int)span.TotalMinutes}m"
             : span.TotalHours < 24 ? $"{(int)span.TotalHours}h"
             : $"{(int)span.TotalDays}d";
    }

    /// <summary>
    /// Releases the refresh timer when the component is torn down; otherwise the timer would keep
    /// calling LoadAsync on a removed component.
    /// </summary>
    public void Dispose() => _refreshTimer?.Dispose();
}
