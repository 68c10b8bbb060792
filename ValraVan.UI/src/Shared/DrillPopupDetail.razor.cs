/*
 * Renders a drill-down panel for one search or drill result, either as an overlay that closes on a
 * backdrop click or inline, with three tabs: the item's full record, its outgoing and incoming
 * graph links, and an interactive graph drawn by a JavaScript ForceGraph object. The parent owns
 * the data: it passes the response and the loading and error state as parameters, and it receives
 * close, tab-change and drill-to-another-item requests through callbacks. Each parameter change
 * can reset the tab and graph state, and it looks up an inbox aggregate by the result's EntityKey.
 * The graph is fetched after a render that shows the Graph tab. It is turned into node and edge
 * arrays with hop distances and handed to JavaScript, which calls back through a .NET object
 * reference when a node is clicked. Disposal tears that drawing down.
 */
using System.Globalization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace ValraVan.UI.Components.Shared;

/// <summary>
/// Hand-written render-tree component with no markup template, so every element is emitted in
/// BuildRenderTree with explicit sequence numbers. Helpers wrap their output in regions so each can
/// number its own frames from zero.
/// </summary>
[Authorize]
public class DrillPopupDetail : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// When false, nothing is rendered at all, and the hidden-to-visible transition resets the tab
    /// to Experience in OnParametersSet.
    /// </summary>
    [Parameter] public bool Visible { get; set; }
    /// <summary>
    /// The item being shown; a change of its Id resets graph state, and a change of its EntityKey
    /// triggers a new inbox lookup.
    /// </summary>
    [Parameter] public UiDrillResponse? Response { get; set; }
    /// <summary>
    /// Takes precedence over Error and Response: while true, only the header and a thin skeleton
    /// bar are drawn.
    /// </summary>
    [Parameter] public bool Loading { get; set; }
    [Parameter] public string? Error { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    /// <summary>
    /// Raised with an experience id from link cards, provenance links and graph nodes; the parent
    /// decides how to load that item.
    /// </summary>
    [Parameter] public EventCallback<string> OnDrillLink { get; set; }
    /// <summary>
    /// Raised with the new tab index (0 Experience, 1 Graph Links, 2 Graph) after SelectTab accepts
    /// a change.
    /// </summary>
    [Parameter] public EventCallback<int> OnTabChanged { get; set; }
    [Parameter] public bool ShowLinksComputedAt { get; set; }
    [Parameter] public bool ShowSharedTags { get; set; }
    /// <summary>
    /// In inline mode the overlay gets the "inline" class and a click on it no longer calls
    /// OnClose.
    /// </summary>
    [Parameter] public bool Inline { get; set; }
    /// <summary>
    /// Used as the DOM id of the graph container and passed to ForceGraph.create and
    /// ForceGraph.destroy, so two live instances should not share the same value.
    /// </summary>
    [Parameter] public string GraphContainerId { get; set; } = "drill-graph-container";

    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Supplies TraverseGraphAsync, the only data source for the Graph tab.
    /// </summary>
    [Inject] private IUiSearchService Search { get; set; } = default!;
    /// <summary>
    /// Used only to look up the aggregate shown as the work-item chip on the Experience tab.
    /// </summary>
    [Inject] private IUiInboxLifecycleService InboxLifecycle { get; set; } = default!;

    /// <summary>The inbox aggregate that owns this experience, if any. Resolved by EntityKey so a
    /// search/drill result can link straight into the inbox task that produced it.</summary>
    private UiInboxAggregate? _linkedWorkItem;
    /// <summary>
    /// EntityKey that _linkedWorkItem was last resolved for, so the lookup runs once per key and
    /// not on every parameter update.
    /// </summary>
    private string? _linkedForKey;

    /// <summary>
    /// Cap on link cards per direction in the Graph Links tab; any extra links are summarised as "+
    /// N more".
    /// </summary>
    private const int MaxDisplayLinks = 10;
    /// <summary>
    /// Active tab: 0 Experience, 1 Graph Links, any other value Graph.
    /// </summary>
    private int _tab;
    /// <summary>
    /// Visible as of the previous parameter update, kept to detect the moment the panel opens.
    /// </summary>
    private bool _lastVisible;
    /// <summary>
    /// Traversal depth for the graph, chosen by the Depth buttons; it resets to 1 when a different
    /// experience is shown.
    /// </summary>
    private int _graphHops = 1; // 1, 2, or 3
    /// <summary>
    /// Node count of the last graph sent to JavaScript; it is zero until a graph loads or when the
    /// traversal returns nothing.
    /// </summary>
    private int _graphNodeCount;
    /// <summary>
    /// True while LoadAndRenderGraphAsync runs; it shows a status dot beside the node count.
    /// </summary>
    private bool _loadingGraph;
    /// <summary>
    /// False means the graph must be (re)drawn after the next render. SelectTab, SetHopsAsync and a
    /// change of experience clear it, and OnAfterRenderAsync sets it before loading.
    /// </summary>
    private bool _graphRendered;
    /// <summary>
    /// Experience id the current graph state belongs to, compared with Response.Id to detect a
    /// switch.
    /// </summary>
    private string? _graphForId;
    /// <summary>
    /// Created on the first graph load, reused for later loads, and disposed in DisposeAsync.
    /// </summary>
    private DotNetObjectReference<DrillPopupDetail>? _dotNetRef;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Returning before any frame is emitted removes the whole panel from the DOM, not just
        // hides it.
        if (!Visible) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "drill-popup-overlay " + (Inline ? "inline" : ""));
        // Backdrop click goes through OverlayClick so inline mode can ignore it.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OverlayClick));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "drill-popup-content");
        // Stops clicks inside the content box from bubbling to the backdrop handler, which would
        // otherwise close the panel on every click.
        builder.AddEventStopPropagationAttribute(5, "onclick", true);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "row");
        builder.AddAttribute(8, "style", "justify-content:space-between;align-items:center;margin-bottom:14px");
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", "font-size:16px;font-weight:600;letter-spacing:-0.01em");
        // Falls back from Title to Id, and to "Loading…" while no response has arrived yet.
        builder.AddContent(11, Response?.Title ?? Response?.Id ?? "Loading…");
        builder.CloseElement();
        builder.AddContent(12, " ");
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "class", "btn btn-sm btn-icon ghost");
        builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClose));
        AddIcon(builder, 16, "x", 13);
        builder.CloseElement();
        builder.CloseElement();

        // Only one of skeleton, error banner or tabbed body is drawn; with no loading, no error
        // and a null Response the panel shows just its header.
        if (Loading)
        {
            builder.AddMarkupContent(17, "<div class=\"loading-skeleton\" style=\"height:3px\"></div>");
        }
        else if (Error is not null)
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "banner danger");
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "icon");
            AddIcon(builder, 22, "alert", 13);
            builder.CloseElement();
            builder.AddContent(23, " ");
            builder.OpenElement(24, "div");
            builder.AddContent(25, Error);
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (Response is not null)
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "tabs mb-12");
            // Each button gets a distinct outer sequence number, and its inner frames sit in a
            // region inside AddTabButton.
            AddTabButton(builder, 28, 0, "doc", " Experience");
            builder.AddContent(29, " ");
            AddTabButton(builder, 30, 1, "link", " Graph Links");
            builder.AddContent(31, " ");
            AddTabButton(builder, 32, 2, "graph", " Graph");
            builder.CloseElement();

            // Each tab body sits in its own region, so switching tabs swaps whole subtrees without
            // frames from one tab being matched against another.
            if (_tab == 0)
            {
                builder.OpenRegion(33);
                RenderExperienceTab(builder, Response);
                builder.CloseRegion();
            }
            else if (_tab == 1)
            {
                builder.OpenRegion(34);
                RenderLinksTab(builder, Response);
                builder.CloseRegion();
            }
            else
            {
                builder.OpenRegion(35);
                RenderGraphTab(builder);
                builder.CloseRegion();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddTabButton(RenderTreeBuilder builder, int seq, int index, string icon, string label)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "button");
        // Tab state lives in _tab; the same value selects both the highlighted button and the body
        // rendered below.
        builder.AddAttribute(1, "class", _tab == index ? "tab active" : "tab");
        // Each button's lambda captures its own index parameter, so the three buttons call
        // SelectTab with 0, 1 and 2.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectTab(index)));
        // Graph Links and Graph are disabled when the item has no incoming or outgoing links;
        // SelectTab repeats the check in case a click still arrives.
        if (index != 0)
            builder.AddAttribute(3, "disabled", !HasGraphLinks);
        AddIcon(builder, 4, icon, 12);
        builder.AddContent(5, label);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderExperienceTab(RenderTreeBuilder builder, UiDrillResponse r)
    {
        // Header chips
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        builder.AddAttribute(2, "style", "gap:8px;flex-wrap:wrap;align-items:center;margin-bottom:12px");
        builder.OpenElement(3, "span");
        // Chip colour comes from SourceChip, and unknown sources get the plain chip class.
        builder.AddAttribute(4, "class", "chip " + SourceChip(r.Source));
        builder.AddContent(5, r.Source);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(r.Category))
        {
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "chip line");
            builder.AddContent(8, r.Category);
            builder.CloseElement();
        }
        // Pattern match unwraps the nullable score, so the bar is drawn only when a confidence
        // value exists.
        if (r.ConfidenceScore is double score)
        {
            builder.AddMarkupContent(9, "<span class=\"muted fs-11\">Confidence</span> ");
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "mc-agent-bar w-80");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "mc-agent-bar-fill");
            builder.AddAttribute(14, "style",
                "width:" + (score * 100d).ToString(CultureInfo.InvariantCulture) + "%;background:var(--" + ConfidenceVar(score) + ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddContent(15, " ");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "mono fs-11");
            // P0 rounds to a whole percent in the current culture, so 0.734 is shown as 73
            // percent.
            builder.AddContent(18, score.ToString("P0"));
            builder.CloseElement();
        }
        if (r.UsageCount is int usage)
        {
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, "class", "chip line");
            builder.AddContent(21, usage);
            builder.AddContent(22, " recalls");
            builder.CloseElement();
        }
        // Lifted comparisons are false for null, so the counter appears only when at least one
        // side is a positive number, and a null side prints as 0.
        if (r.PositiveFeedback > 0 || r.NegativeFeedback > 0)
        {
            builder.OpenElement(23, "span");
            builder.AddAttribute(24, "class", "muted fs-11");
            builder.AddContent(25, "+");
            builder.AddContent(26, r.PositiveFeedback ?? 0);
            builder.AddContent(27, " / -");
            builder.AddContent(28, r.NegativeFeedback ?? 0);
            builder.CloseElement();
        }
        // Set only when OnParametersSetAsync found an aggregate for this EntityKey; the chip links
        // to the inbox page and shows that aggregate's status.
        if (_linkedWorkItem is not null)
        {
            builder.OpenElement(29, "a");
            builder.AddAttribute(30, "class", "chip info");
            builder.AddAttribute(31, "style", "font-size:10px;text-decoration:none");
            builder.AddAttribute(32, "href", "/inbox");
            builder.AddAttribute(33, "title", "Open the inbox — aggregate " + r.EntityKey);
            builder.AddMarkupContent(34, "<span class=\"chip-dot\"></span>work item: ");
            builder.AddContent(35, _linkedWorkItem.Status);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Tags
        if (!string.IsNullOrEmpty(r.Tags))
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "row");
            builder.AddAttribute(38, "style", "gap:4px;flex-wrap:wrap;margin-bottom:12px");
            // The split trims each piece and drops empty ones, so "api, ,db" yields two tags,
            // "api" and "db".
            foreach (var tag in r.Tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "tag");
                builder.AddContent(41, tag);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // Text sections
        if (!string.IsNullOrEmpty(r.Description))
        {
            builder.AddMarkupContent(42, "<div class=\"uppercase-label mb-4\">Description</div> ");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "style", "margin-bottom:12px;line-height:1.55");
            AddMarkdown(builder, 45, r.Description);
            builder.CloseElement();
        }
        // The three sections render only when their text is non-empty; AddBorderedSection returns
        // early otherwise.
        AddBorderedSection(builder, 46, "Problem", "danger", r.Problem);
        AddBorderedSection(builder, 47, "Solution", "success", r.Solution);
        AddBorderedSection(builder, 48, "Outcome", "info", r.Outcome);
        if (!string.IsNullOrEmpty(r.CodeExample))
        {
            builder.AddMarkupContent(49, "<div class=\"uppercase-label mb-4\">Code example</div> ");
            builder.OpenElement(50, "pre");
            builder.AddAttribute(51, "class", "code");
            builder.AddAttribute(52, "style", "margin-bottom:12px;white-space:pre-wrap");
            builder.OpenElement(53, "code");
            builder.AddContent(54, r.CodeExample);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Related items
        if (r.RelatedFiles is { Count: > 0 } || r.RelatedTools is { Count: > 0 } || r.RelatedErrors is { Count: > 0 })
        {
            builder.AddMarkupContent(55, "<div class=\"uppercase-label mb-4\">Related items</div> ");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "style", "margin-bottom:12px;display:flex;flex-direction:column;gap:4px");
            AddChipRow(builder, 58, "Files", "info", r.RelatedFiles);
            AddChipRow(builder, 59, "Tools", "accent", r.RelatedTools);
            AddChipRow(builder, 60, "Errors", "danger", r.RelatedErrors);
            builder.CloseElement();
        }

        // Context
        if (r.Context is not null)
        {
            var ctx = r.Context;
            builder.AddMarkupContent(61, "<div class=\"uppercase-label mb-4\">Context</div> ");
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "class", "card mb-12");
            // Empty strings are turned into null so AddFieldRow hides the row, the same way
            // JoinOrNull hides empty lists.
            AddFieldRow(builder, 64, "Environment", string.IsNullOrEmpty(ctx.Environment) ? null : ctx.Environment);
            AddFieldRow(builder, 65, "Resolution time",
                ctx.ResolutionTimeMinutes.HasValue ? ctx.ResolutionTimeMinutes.Value + " min" : null);
            AddFieldRow(builder, 66, "Repository", string.IsNullOrEmpty(ctx.GitHubRepository) ? null : ctx.GitHubRepository);
            AddFieldRow(builder, 67, "Tickets", JoinOrNull(ctx.RelatedTickets));
            AddFieldRow(builder, 68, "Projects", JoinOrNull(ctx.RelatedProjects));
            AddFieldRow(builder, 69, "Commits", JoinOrNull(ctx.GitHubCommits));
            AddFieldRow(builder, 70, "Pull requests", JoinOrNull(ctx.PullRequests));
            AddFieldRow(builder, 71, "Systems", JoinOrNull(ctx.AffectedSystems));
            AddFieldRow(builder, 72, "Error codes", JoinOrNull(ctx.ErrorCodes));
            builder.CloseElement();
        }

        // Provenance
        var hasProvenance = r.Attribution is not null
            || r.Contributors is { Count: > 0 }
            || r.ParentIds is { Count: > 0 }
            || !string.IsNullOrEmpty(r.SupersedesId)
            || r.AlternativeIds is { Count: > 0 }
            || r.ChildIds is { Count: > 0 };
        if (hasProvenance)
        {
            builder.AddMarkupContent(73, "<div class=\"uppercase-label mb-4\">Provenance</div> ");
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "style", "margin-bottom:12px;font-size:12px");
            if (r.Attribution is not null)
            {
                var author = r.Attribution;
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "mb-4");
                builder.AddMarkupContent(78, "<strong>Author:</strong> ");
                builder.AddContent(79, author.Agent);
                if (!string.IsNullOrEmpty(author.Model))
                {
                    builder.AddContent(80, " (");
                    builder.AddContent(81, author.Model);
                    builder.AddContent(82, ")");
                }
                builder.AddContent(83, " — ");
                builder.AddContent(84, author.Role);
                builder.AddContent(85, ", ");
                // "g" is the general short date and short time pattern of the current culture.
                builder.AddContent(86, author.ContributedAt.ToString("g"));
                builder.CloseElement();
            }
            if (r.Contributors is { Count: > 0 })
            {
                builder.AddMarkupContent(87, "<div class=\"muted\" style=\"margin-bottom:2px\">Contributors:</div>");
                foreach (var contributor in r.Contributors)
                {
                    builder.OpenElement(88, "div");
                    builder.AddAttribute(89, "class", "muted fs-11");
                    builder.AddContent(90, contributor.Agent);
                    builder.AddContent(91, " ");
                    // An empty string is still added when the model is missing, which keeps the
                    // frame sequence the same for every contributor.
                    builder.AddContent(92, !string.IsNullOrEmpty(contributor.Model) ? "(" + contributor.Model + ")" : "");
                    builder.AddContent(93, " — ");
                    builder.AddContent(94, contributor.Role);
                    builder.AddContent(95, ", ");
                    builder.AddContent(96, contributor.ContributedAt.ToString("g"));
                    builder.CloseElement();
                }
            }
            if (r.ParentIds is { Count: > 0 })
                AddDrillLinkRow(builder, 97, "Parent", "gap:6px;flex-wrap:wrap;margin-top:4px", r.ParentIds);
            if (!string.IsNullOrEmpty(r.SupersedesId))
                AddDrillLinkRow(builder, 98, "Supersedes", "gap:6px;margin-top:4px", new[] { r.SupersedesId! });
            if (r.AlternativeIds is { Count: > 0 })
                AddDrillLinkRow(builder, 99, "Alternatives", "gap:6px;flex-wrap:wrap;margin-top:4px", r.AlternativeIds);
            if (r.ChildIds is { Count: > 0 })
                AddDrillLinkRow(builder, 100, "Children", "gap:6px;flex-wrap:wrap;margin-top:4px", r.ChildIds);
            builder.CloseElement();
        }

        // Raw content fallback
        if (r.Problem == null && r.Solution == null && !string.IsNullOrEmpty(r.Content))
        {
            builder.AddMarkupContent(101, "<hr class=\"hr\"> ");
            builder.OpenElement(102, "div");
            builder.AddAttribute(103, "style", "line-height:1.55");
            AddMarkdown(builder, 104, r.Content);
            builder.CloseElement();
        }
        else if (r.Problem == null && r.Solution == null && string.IsNullOrEmpty(r.Content))
        {
            builder.AddMarkupContent(105, "<hr class=\"hr\"> ");
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "banner");
            builder.OpenElement(108, "span");
            builder.AddAttribute(109, "class", "icon");
            AddIcon(builder, 110, "bolt", 13);
            builder.CloseElement();
            builder.AddMarkupContent(111, "<div>No content available for this item</div>");
            builder.CloseElement();
        }

        // Footer
        builder.AddMarkupContent(112, "<hr class=\"hr\"> ");
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "row");
        builder.AddAttribute(115, "style", "gap:12px;flex-wrap:wrap");
        builder.OpenElement(116, "span");
        builder.AddAttribute(117, "class", "muted mono fs-11");
        builder.AddContent(118, "ID: ");
        builder.AddContent(119, r.Id);
        builder.CloseElement();
        if (!string.IsNullOrEmpty(r.CreatedBy))
            AddMutedLabel(builder, 120, "By: ", r.CreatedBy);
        if (!string.IsNullOrEmpty(r.ProjectContext))
            AddMutedLabel(builder, 121, "Project: ", r.ProjectContext);
        // CreatedAt and UpdatedAt are always shown, while the other footer fields depend on their
        // values being present.
        AddMutedLabel(builder, 122, "Created: ", r.CreatedAt.ToString("g"));
        builder.AddContent(123, " ");
        AddMutedLabel(builder, 124, "Updated: ", r.UpdatedAt.ToString("g"));
        if (r.LastRecalledAt.HasValue)
            AddMutedLabel(builder, 125, "Last recalled: ", r.LastRecalledAt.Value.ToString("g"));
        if (r.IsEmbedded.HasValue)
        {
            builder.OpenElement(126, "span");
            // An unembedded item gets the plain chip class with no colour modifier.
            builder.AddAttribute(127, "class", "chip " + (r.IsEmbedded.Value ? "success" : ""));
            builder.AddContent(128, r.IsEmbedded.Value ? "Embedded" : "Not embedded");
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderLinksTab(RenderTreeBuilder builder, UiDrillResponse r)
    {
        // The timestamp line needs both the parent's opt-in and a value on the response.
        if (ShowLinksComputedAt && r.LinksComputedAt.HasValue)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "muted");
            builder.AddAttribute(2, "style", "font-size:11px;margin-bottom:8px");
            builder.AddContent(3, "Links computed: ");
            builder.AddContent(4, r.LinksComputedAt.Value.ToString("g"));
            builder.CloseElement();
        }

        // The property pattern both checks for a non-empty list and binds it, so the count and the
        // cards use the same instance.
        if (r.OutgoingLinks is { Count: > 0 } outgoing)
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "uppercase-label mb-6");
            builder.AddContent(7, "Outgoing (");
            builder.AddContent(8, outgoing.Count);
            builder.AddContent(9, ")");
            builder.CloseElement();
            // Shared tags are shown on outgoing cards only when the parent asks for them; incoming
            // cards never show them.
            AddLinkCards(builder, 10, outgoing, ShowSharedTags);
        }

        if (r.IncomingLinks is { Count: > 0 } incoming)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "uppercase-label");
            builder.AddAttribute(13, "style", "margin:12px 0 6px");
            builder.AddContent(14, "Incoming (");
            builder.AddContent(15, incoming.Count);
            builder.AddContent(16, ")");
            builder.CloseElement();
            AddLinkCards(builder, 17, incoming, false);
        }
    }

    private void AddLinkCards(RenderTreeBuilder builder, int seq, IReadOnlyList<UiDrillGraphLink> links, bool showSharedTags)
    {
        // One region per call lets outgoing and incoming lists reuse the same inner sequence
        // numbers.
        builder.OpenRegion(seq);
        // At most MaxDisplayLinks cards; with 13 links, 10 cards are drawn and the note below
        // reads "+ 3 more".
        foreach (var link in links.Take(MaxDisplayLinks))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:8px 10px;margin-bottom:6px");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row");
            builder.AddAttribute(5, "style", "gap:8px;flex-wrap:wrap");
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, "class", "chip " + LinkTypeChip(link.LinkType));
            builder.AddContent(8, link.LinkType);
            builder.CloseElement();
            builder.AddContent(9, " ");
            builder.OpenElement(10, "span");
            builder.AddAttribute(11, "class", "drill-link");
            // foreach gives each iteration its own link variable, so every card's click drills
            // into its own ExperienceId.
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDrillLink.InvokeAsync(link.ExperienceId)));
            // Cards without a title show the id shortened by TruncateId.
            builder.AddContent(13, link.Title ?? TruncateId(link.ExperienceId));
            builder.CloseElement();
            builder.AddContent(14, " ");
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "mono");
            builder.AddAttribute(17, "style", "font-size:11px;margin-left:auto");
            // Link confidence is shown with two decimals in the current culture.
            builder.AddContent(18, link.Confidence.ToString("F2"));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddContent(19, " ");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "muted fs-11");
            builder.AddContent(22, link.Relationship);
            builder.CloseElement();
            if (showSharedTags && link.SharedTags is { Count: > 0 })
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "row");
                builder.AddAttribute(25, "style", "gap:4px;flex-wrap:wrap;margin-top:4px");
                // Up to five shared tags are shown per card.
                foreach (var tag in link.SharedTags.Take(5))
                {
                    builder.OpenElement(26, "span");
                    builder.AddAttribute(27, "class", "tag");
                    builder.AddContent(28, tag);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        if (links.Count > MaxDisplayLinks)
        {
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "muted fs-11");
            builder.AddContent(31, "+ ");
            builder.AddContent(32, links.Count - MaxDisplayLinks);
            builder.AddContent(33, " more");
            builder.CloseElement();
        }
        builder.CloseRegion();
    }

    private void RenderGraphTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        builder.AddAttribute(2, "style", "gap:12px;margin-bottom:8px;flex-wrap:wrap");
        builder.AddMarkupContent(3, "<span class=\"fs-12\">Depth:</span> ");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "btn-group");
        for (var hops = 1; hops <= 3; hops++)
        {
            // The for loop variable is a single variable shared by every iteration, so copying it
            // into value gives each button's lambda its own hop count instead of the final value
            // 4.
            var value = hops;
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "btn " + (_graphHops == value ? "on" : ""));
            // SetHopsAsync only records the choice; the redraw happens in OnAfterRenderAsync after
            // the re-render that follows this event.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetHopsAsync(value)));
            builder.AddContent(9, value.ToString(CultureInfo.InvariantCulture));
            builder.CloseElement();
            if (value < 3)
                builder.AddContent(10, " ");
        }
        builder.CloseElement();
        builder.AddContent(11, " ");
        builder.OpenElement(12, "span");
        builder.AddAttribute(13, "class", "muted fs-11");
        builder.AddContent(14, _graphNodeCount);
        builder.AddContent(15, " nodes");
        builder.CloseElement();
        if (_loadingGraph)
            builder.AddMarkupContent(16, "<span class=\"status-dot inferring\"></span>");
        builder.CloseElement();

        // Static legend text; the edge colours and thickness it describes are applied by the
        // ForceGraph script, not by this component.
        builder.AddMarkupContent(17,
            "<div class=\"graph-legend\">"
            + "<span class=\"graph-legend-item\"><span class=\"graph-legend-marker\" style=\"background:#ef4444\"></span>Hard (explicit)</span> "
            + "<span class=\"graph-legend-item\"><span class=\"graph-legend-marker\" style=\"background:#f59e0b\"></span>Strong (tags)</span> "
            + "<span class=\"graph-legend-item\"><span class=\"graph-legend-marker\" style=\"background:#999\"></span>Soft (embedding)</span> "
            + "<span class=\"muted\" style=\"font-size:11px;margin-left:auto\">Edge thickness ∝ confidence · hover for detail</span></div> ");

        builder.OpenElement(18, "div");
        // Empty container that ForceGraph.create fills; it has to exist in the DOM before
        // LoadAndRenderGraphAsync runs, which is why loading starts from OnAfterRenderAsync.
        builder.AddAttribute(19, "id", GraphContainerId);
        builder.AddAttribute(20, "class", "graph-canvas-popup");
        builder.CloseElement();
    }

    /// <summary>
    /// Each helper below opens a region at the caller's sequence number, so its own frames can
    /// start at zero without clashing with the caller's numbering.
    /// </summary>
    private static void AddIcon(RenderTreeBuilder builder, int seq, string name, int size)
    {
        builder.OpenRegion(seq);
        builder.OpenComponent<GfIcon>(0);
        builder.AddComponentParameter(1, "Name", name);
        builder.AddComponentParameter(2, "Size", size);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddMarkdown(RenderTreeBuilder builder, int seq, string content)
    {
        builder.OpenRegion(seq);
        builder.OpenComponent<GfMarkdown>(0);
        builder.AddComponentParameter(1, "Content", content);
        // Long markdown is rendered in GfMarkdown with a collapsed height of 280 pixels.
        builder.AddComponentParameter(2, "CollapsedHeightPx", 280);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void AddBorderedSection(RenderTreeBuilder builder, int seq, string label, string color, string? content)
    {
        if (string.IsNullOrEmpty(content)) return;
        builder.OpenRegion(seq);
        // The label is concatenated into raw markup without encoding, while content goes through
        // the markdown component.
        builder.AddMarkupContent(0, "<div class=\"uppercase-label mb-4\">" + label + "</div> ");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "style", "border-left:3px solid var(--" + color + ");padding-left:12px;margin-bottom:12px");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "line-height:1.55");
        AddMarkdown(builder, 5, content);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddChipRow(RenderTreeBuilder builder, int seq, string label, string chipClass, IReadOnlyList<string>? items)
    {
        // Null and empty lists both render nothing.
        if (items is not { Count: > 0 }) return;
        builder.OpenRegion(seq);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        builder.AddAttribute(2, "style", "gap:4px;flex-wrap:wrap");
        builder.AddMarkupContent(3, "<span class=\"muted\" style=\"font-size:11px;min-width:40px\">" + label + ":</span>");
        foreach (var item in items)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "chip " + chipClass);
            builder.AddContent(6, item);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddFieldRow(RenderTreeBuilder builder, int seq, string label, string? value)
    {
        // Only null hides a row; callers turn empty strings and empty lists into null first.
        if (value is null) return;
        builder.OpenRegion(seq);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "fld-row");
        builder.AddMarkupContent(2, "<div class=\"muted\">" + label + "</div>");
        builder.OpenElement(3, "div");
        builder.AddContent(4, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void AddMutedLabel(RenderTreeBuilder builder, int seq, string label, string? value)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "muted fs-11");
        builder.AddContent(2, label);
        builder.AddContent(3, value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void AddDrillLinkRow(RenderTreeBuilder builder, int seq, string label, string style, IEnumerable<string> ids)
    {
        builder.OpenRegion(seq);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row");
        builder.AddAttribute(2, "style", style);
        builder.AddMarkupContent(3, "<span class=\"muted fs-11\">" + label + ":</span>");
        foreach (var id in ids)
        {
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "drill-link");
            // Each id comes from its own foreach iteration, so every span drills into its own id.
            builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnDrillLink.InvokeAsync(id)));
            builder.AddContent(7, TruncateId(id));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Joins with a comma and a space, for example ["a","b"] becomes "a, b", and returns null for a
    /// null or empty list so the caller's field row is hidden.
    /// </summary>
    private static string? JoinOrNull(IReadOnlyList<string>? items) =>
        items is { Count: > 0 } ? string.Join(", ", items) : null;

    /// <summary>Re-resolves the linked inbox aggregate when the viewed item changes.</summary>
    protected override async Task OnParametersSetAsync()
    {
        // Blazor runs this after the synchronous OnParametersSet on each parameter update. The key
        // comparison makes every update after the first for the same item return at once.
        var key = Response?.EntityKey;
        if (key == _linkedForKey) return;
        _linkedForKey = key;
        // Cleared before the await so the chip from the previous item is never shown while the new
        // lookup is in flight or after it fails.
        _linkedWorkItem = null;
        // A null or empty key means no lookup; the chip stays hidden.
        if (string.IsNullOrEmpty(key)) return;
        try
        {
            _linkedWorkItem = await InboxLifecycle.GetAggregateAsync(key); // null when no task matches
        }
        catch
        {
            // Lifecycle plane unreachable — the popup works without the link.
        }
    }

    /// <summary>
    /// Runs on every parameter update, including the parent's re-renders, so each reset here is
    /// guarded to happen only on a real transition.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Opening the panel always starts on Experience; a parent re-render while it is already
        // open keeps the chosen tab.
        if (Visible && !_lastVisible)
            _tab = 0;

        _lastVisible = Visible;

        // Reset graph when the displayed experience changes
        if (Response is not null && Response.Id != _graphForId)
        {
            _graphForId = Response.Id;
            _graphRendered = false;
            _graphHops = 1;
            _graphNodeCount = 0;

            // If the current tab is a graph tab but the new item has no links, reset to Experience tab
            if ((_tab == 1 || _tab == 2) && !HasGraphLinks)
                _tab = 0;
        }
    }

    private async Task SelectTab(int index)
    {
        // Prevent selecting graph tabs if the experience has no graph links
        if ((index == 1 || index == 2) && !HasGraphLinks)
            return;
        // Entering the Graph tab clears the flag because the container element is new, so
        // OnAfterRenderAsync draws into it; reselecting Graph while already on it does not redraw.
        if (index == 2 && _tab != 2)
            _graphRendered = false;
        _tab = index;
        // The parent is told of every accepted selection, including a click on the tab that is
        // already active.
        await OnTabChanged.InvokeAsync(index);
    }

    private async Task OverlayClick()
    {
        if (!Inline)
            await OnClose.InvokeAsync();
    }

    /// <summary>
    /// Shared by tab disabling, tab selection, the tab reset in OnParametersSet and the graph-load
    /// guard in OnAfterRenderAsync.
    /// </summary>
    private bool HasGraphLinks =>
        Response?.OutgoingLinks is { Count: > 0 }
        || Response?.IncomingLinks is { Count: > 0 };

    /// <summary>
    /// Ids longer than 16 characters keep their first 13 and gain "...", so a 20-character id shows
    /// as 16 characters; shorter ids are unchanged.
    /// </summary>
    private static string TruncateId(string id) =>
        id.Length > 16 ? id[..13] + "..." : id;

    /// <summary>
    /// Maps the response source to a chip colour class; any other value gives the plain chip.
    /// </summary>
    private static string SourceChip(string source) => source switch
    {
        "experience" => "accent",
        "continuum" => "info",
        "focus" or "focus_graph" => "line",
        _ => ""
    };

    /// <summary>
    /// Maps a link type to a chip colour class matching the legend; any other value gives the plain
    /// chip.
    /// </summary>
    private static string LinkTypeChip(string linkType) => linkType switch
    {
        "hard" => "danger",
        "strong" => "warn",
        "soft" => "info",
        _ => ""
    };

    /// <summary>
    /// Thresholds are inclusive: 0.8 is success, 0.79 and 0.5 are warn, anything below 0.5 is
    /// danger.
    /// </summary>
    private static string ConfidenceVar(double score) => score switch
    {
        >= 0.8 => "success",
        >= 0.5 => "warn",
        _ => "danger"
    };

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Loads only when the Graph tab is actually drawn and something has cleared
        // _graphRendered, so ordinary re-renders do not redraw the graph.
        if (Visible && _tab == 2 && Response is not null && HasGraphLinks && !_graphRendered)
        {
            // Set before the first await: LoadAndRenderGraphAsync calls StateHasChanged, and the
            // renders it causes would otherwise start a second load.
            _graphRendered = true;
            // The load starts 50 milliseconds after the render that showed the graph container.
            await Task.Delay(50);
            await LoadAndRenderGraphAsync();
        }
    }

    /// <summary>
    /// Synchronous; it only records the depth and marks the graph stale, and picking the current
    /// depth again does nothing.
    /// </summary>
    private void SetHopsAsync(int hops)
    {
        if (_graphHops == hops) return;
        _graphHops = hops;
        _graphRendered = false;
    }

    /// <summary>
    /// JavaScript reaches this through the dotNetRef passed to ForceGraph.create, using the
    /// identifier "InvokeCallback", and the experience id is forwarded to the parent unchanged.
    /// </summary>
    [JSInvokable("InvokeCallback")]
    public Task GraphNodeDrill(string experienceId) => OnDrillLink.InvokeAsync(experienceId);

    private async Task LoadAndRenderGraphAsync()
    {
        if (Response is null) return;
        // The immediate re-render shows the loading dot while the traversal is awaited.
        _loadingGraph = true;
        StateHasChanged();

        try
        {
            var traverse = await Search.TraverseGraphAsync(Response.Id, _graphHops, 200, CancellationToken.None);

            // No traversal result leaves the node count at zero; the finally block still clears
            // the loading state.
            if (traverse is null)
            {
                _graphNodeCount = 0;
                return;
            }

            // Compute minimum hop distance from center node to each node using BFS on the traverse graph
            var centerId = traverse.StartNode;
            var adjacency = new Dictionary<string, List<string>>();
            foreach (var node in traverse.Nodes)
            {
                if (!adjacency.ContainsKey(node.ExperienceId))
                    adjacency[node.ExperienceId] = new List<string>();
                foreach (var link in node.OutgoingLinks)
                {
                    // Falls back to SourceId when TargetId is missing; a link with neither is
                    // skipped.
                    var targetId = link.TargetId ?? link.SourceId;
                    if (targetId is not null)
                    {
                        // Each edge is stored in both directions. The same pair can be added more
                        // than once, but the distance check in the search below ignores the
                        // repeats.
                        adjacency[node.ExperienceId].Add(targetId);
                        if (!adjacency.ContainsKey(targetId))
                            adjacency[targetId] = new List<string>();
                        adjacency[targetId].Add(node.ExperienceId);
                    }
                }
                foreach (var link in node.IncomingLinks)
                {
                    var sourceId = link.SourceId ?? link.TargetId;
                    if (sourceId is not null)
                    {
                        adjacency[node.ExperienceId].Add(sourceId);
                        if (!adjacency.ContainsKey(sourceId))
                            adjacency[sourceId] = new List<string>();
                        adjacency[sourceId].Add(node.ExperienceId);
                    }
                }
            }
            // Breadth-first search from the start node: with A linking to B and B linking to C, A
            // gets 0, B gets 1 and C gets 2, and the first visit of a node fixes its shortest
            // distance.
            var distanceMap = new Dictionary<string, int> { [centerId] = 0 };
            var queue = new Queue<string>();
            queue.Enqueue(centerId);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                int currentDist = distanceMap[current];
                if (adjacency.TryGetValue(current, out var neighbors))
                {
                    foreach (var nb in neighbors)
                    {
                        if (!distanceMap.ContainsKey(nb))
                        {
                            distanceMap[nb] = currentDist + 1;
                            queue.Enqueue(nb);
                        }
                    }
                }
            }

            // Lets the edge loop below check that a target is among the returned nodes.
            var nodeLookup = new Dictionary<string, UiGraphNode>();
            foreach (var node in traverse.Nodes)
            {
                nodeLookup[node.ExperienceId] = node;
            }

            var d3Nodes = new List<object>();
            foreach (var node in traverse.Nodes)
            {
                // Nodes the search never reached are given the chosen depth as their distance.
                var minDist = distanceMap.GetValueOrDefault(node.ExperienceId, _graphHops);
                var degree = node.OutgoingLinks.Count + node.IncomingLinks.Count;
                d3Nodes.Add(new
                {
                    id = node.ExperienceId,
                    title = node.Title ?? TruncateId(node.ExperienceId),
                    category = node.Category ?? "experience",
                    distance = minDist,
                    value = node.ExperienceId == centerId ? 14 : (minDist <= 1 ? 10 : 7),
                    degree = degree,
                    tags = node.Tags?.Take(5).ToArray() ?? Array.Empty<string>()
                });
            }

            // Edges come only from outgoing lists and are keyed "source->target", so a repeat of
            // the same direction is dropped while A->B and B->A both stay.
            var seenEdges = new HashSet<string>();
            var d3Links = new List<object>();
            foreach (var node in traverse.Nodes)
            {
                foreach (var link in node.OutgoingLinks)
                {
                    var targetId = link.TargetId ?? link.SourceId;
                    if (targetId is null) continue;
                    var edgeKey = node.ExperienceId + "->" + targetId;
                    if (!seenEdges.Add(edgeKey)) continue;
                    // Edges to nodes outside the returned set are dropped, so every edge sent to
                    // JavaScript joins two nodes that are in the node array.
                    if (!nodeLookup.ContainsKey(targetId)) continue;
                    d3Links.Add(new
                    {
                        source = node.ExperienceId,
                        target = targetId,
                        confidence = link.Confidence,
                        linkType = link.LinkType,
                        relationship = link.Relationship,
                        sharedTags = link.SharedTags is { Count: > 0 }
                            ? string.Join(", ", link.SharedTags) : (string?)null,
                        distance = link.Distance
                    });
                }
            }

            _graphNodeCount = d3Nodes.Count;

            // One reference serves every redraw for the life of the component.
            _dotNetRef ??= DotNetObjectReference.Create(this);

            // Destroys any earlier drawing in the container before creating the new one, since
            // depth changes and item switches redraw into the same id.
            await JS.InvokeVoidAsync("ForceGraph.destroy", GraphContainerId);
            await JS.InvokeVoidAsync("ForceGraph.create", GraphContainerId,
                d3Nodes.ToArray(), d3Links.ToArray(),
                new { centerId = centerId, dotNetRef = _dotNetRef });
        }
        catch
        {
            // Graph render failure is non-blocking
        }
        finally
        {
            // Runs after success, early return and failure alike, so the loading dot always goes
            // away.
            _loadingGraph = false;
            StateHasChanged();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Failures while destroying the drawing are ignored so that the object reference below is
        // still disposed.
        try { await JS.InvokeVoidAsync("ForceGraph.destroy", GraphContainerId); }
        catch { }
        _dotNetRef?.Dispose();
    }
}
