/*
 * Renders one timeline row for a stored inbox item: a title line with an optional NEW marker and
 * the When timestamp, then either the presented chips or, when there are none, the item's plain
 * summary, and a footer. OnParametersSet deserialises the item's PresentedJson into _view, which
 * BuildRenderTree and HasMore both read. When the view has fields or a body, the footer nests a
 * collapsed details section hosting PresentedViewDetail for the same item with its chips off,
 * since this row already shows them; the footer also carries an http(s)-only source link and the
 * content type.
 */
using System.Text.Json;
using ValraVan.Inbox.Contracts;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Inbox;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValraVan.UI.Components.Shared.Inbox
{
    /// <summary>
    /// One entry in the unified Timeline (URL-first lifecycle). Renders
    /// the producer's presenter-derived <see cref="PresentedView"/>
    /// (title, bridge/indicator chips, flat fields, prose body) from the
    /// stored <c>PresentedJson</c>; the original source payload stays
    /// one leaf terminal ("open in source") plus an on-demand "view
    /// complete item" section (<see cref="PresentedViewDetail"/>) so no
    /// shared view carries URL-exclusive actions. The presenter never
    /// emits raw HTML — chips/tones render as classed spans
    /// (design-system "Status semantics"). <c>JsonOut</c> producers
    /// persist no <c>PresentedJson</c> and render their summary text
    /// only.
    /// </summary>
    [Authorize]
    public class PresentedTimelineEntry : ComponentBase
    {
        [Parameter, EditorRequired] public UiInboxItem Item { get; set; } = default!;
        [Parameter] public string? When { get; set; }

        /// <summary>
        /// Web defaults give camelCase names and case-insensitive property matching; the instance
        /// is static so all entries share one options object and its metadata cache.
        /// </summary>
        private static readonly JsonSerializerOptions PresentedViewJsonOptions = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Non-null starting value; OnParametersSet replaces it before the first render.
        /// </summary>
        private PresentedView _view = PresentedView.Empty("generic", 0);

        /// <summary>
        /// Chips alone do not count, as the row already shows them; only fields or a non-blank body
        /// make the expandable section worth emitting.
        /// </summary>
        private bool HasMore => _view.Fields.Count > 0 || !string.IsNullOrWhiteSpace(_view.Body);

        /// <summary>
        /// Re-parses on every parameter update, so a new or changed Item shows on the next render
        /// without stale state.
        /// </summary>
        protected override void OnParametersSet()
        {
            _view = StoredView();
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            // New items get an accent left border; padding-left 8px offset by margin-left -8px
            // keeps their text aligned with unmarked rows.
            __builder.AddAttribute(1, "style", "padding:10px 0;border-bottom:1px solid var(--divider)"
                + (Item.IsNewSinceSeen ? ";border-left:3px solid var(--accent);padding-left:8px;margin-left:-8px" : ""));

            // Title line: title + NEW badge + timestamp.
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "row");
            __builder.AddAttribute(4, "style", "gap:8px;flex-wrap:wrap;align-items:baseline");
            __builder.OpenElement(5, "span");
            __builder.AddAttribute(6, "style", "font-weight:500;font-size:13px");
            __builder.AddContent(7, Item.Title);
            __builder.CloseElement();
            if (Item.IsNewSinceSeen)
            {
                __builder.AddMarkupContent(8, "<span title=\"Arrived since you last acknowledged this thread\" style=\"background:var(--accent);color:#fff;border-radius:8px;padding:1px 6px;font-size:9.5px;font-weight:700;letter-spacing:.04em\">NEW</span>");
            }
            __builder.OpenElement(9, "span");
            __builder.AddAttribute(10, "class", "mono");
            __builder.AddAttribute(11, "style", "font-size:10.5px;color:var(--text-3)");
            __builder.AddContent(12, When);
            __builder.CloseElement();
            __builder.CloseElement();

            // The summary is only a fallback for a view without chips, so an item with both shows
            // just the chips; an item without PresentedJson still shows its summary.
            if (_view.Chips.Count > 0)
            {
                __builder.OpenElement(13, "div");
                __builder.AddAttribute(14, "class", "row");
                __builder.AddAttribute(15, "style", "flex-wrap:wrap;gap:5px;margin-top:5px");
                foreach (var chip in _view.Chips)
                {
                    __builder.OpenElement(16, "span");
                    __builder.AddAttribute(17, "class", "chip " + ToneClass(chip.Tone));
                    __builder.AddContent(18, chip.Text);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            else if (!string.IsNullOrEmpty(Item.Summary))
            {
                __builder.OpenElement(19, "div");
                __builder.AddAttribute(20, "style", "font-size:12px;color:var(--text-2);margin-top:4px");
                __builder.AddContent(21, Item.Summary);
                __builder.CloseElement();
            }

            // Footer: complete-item section, source link, content type.
            __builder.OpenElement(22, "div");
            __builder.AddAttribute(23, "class", "row");
            __builder.AddAttribute(24, "style", "gap:12px;margin-top:5px;align-items:baseline;flex-wrap:wrap");
            if (HasMore)
            {
                __builder.OpenElement(25, "details");
                __builder.OpenElement(26, "summary");
                __builder.AddAttribute(27, "style", "cursor:pointer;font-size:11px;color:var(--text-2)");
                __builder.AddMarkupContent(28, "\r\n                    view complete item");
                // The property pattern makes a null or non-positive length add nothing, while a
                // length of 1200 appends (1200 chars) to the label.
                __builder.AddContent(29, _view.BodyLength is > 0 ? $" ({_view.BodyLength} chars)" : "");
                __builder.CloseElement();
                __builder.AddMarkupContent(30, "\r\n                ");
                __builder.OpenElement(31, "div");
                __builder.AddAttribute(32, "style", "margin-top:8px");
                __builder.OpenComponent<PresentedViewDetail>(33);
                __builder.AddComponentParameter(34, "Item", (object)Item);
                // The nested detail parses PresentedJson itself from the same item; ShowChips
                // false keeps the chip row from appearing twice.
                __builder.AddComponentParameter(35, "ShowChips", (object)false);
                __builder.CloseComponent();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The link appears only for an absolute URL with an http or https scheme; a relative
            // path, an unparsable string or a scheme such as mailto leaves it out.
            if (!string.IsNullOrEmpty(Item.SourceUrl)
                && Uri.TryCreate(Item.SourceUrl, UriKind.Absolute, out var sourceUri)
                && (sourceUri.Scheme == Uri.UriSchemeHttp || sourceUri.Scheme == Uri.UriSchemeHttps))
            {
                __builder.OpenElement(36, "a");
                __builder.AddAttribute(37, "href", Item.SourceUrl);
                __builder.AddAttribute(38, "target", "_blank");
                __builder.AddAttribute(39, "rel", "noopener");
                __builder.AddAttribute(40, "style", "font-size:11px");
                __builder.AddContent(41, "open in source");
                __builder.CloseElement();
            }
            __builder.OpenElement(42, "span");
            __builder.AddAttribute(43, "class", "mono");
            __builder.AddAttribute(44, "style", "font-size:10px;color:var(--text-3)");
            __builder.AddContent(45, Item.ContentType);
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement(); // root
        }

        /// <summary>
        /// Blank JSON, a JSON null literal (for which Deserialize returns null) and malformed JSON
        /// all fall back to an empty view tagged with the item's content type, or generic when that
        /// is null.
        /// </summary>
        private PresentedView StoredView()
        {
            if (string.IsNullOrWhiteSpace(Item?.PresentedJson))
                return PresentedView.Empty(Item?.ContentType ?? "generic", 0);
            try
            {
                return JsonSerializer.Deserialize<PresentedView>(Item.PresentedJson, PresentedViewJsonOptions)
                    ?? PresentedView.Empty(Item.ContentType ?? "generic", 0);
            }
            catch (JsonException)
            {
                return PresentedView.Empty(Item.ContentType ?? "generic", 0);
            }
        }

        /// <summary>Tone → design-system chip class (mirrors the
        /// InboxItem-render strategies' ToneClass helpers).</summary>
        private static string ToneClass(string tone) => PresentedToneClasses.For(tone);
    }
}
