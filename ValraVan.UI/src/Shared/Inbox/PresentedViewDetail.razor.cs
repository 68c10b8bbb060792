/*
 * Renders the full presented view of an inbox item: an optional chip row, a card of labelled
 * fields, the prose body and a count of thread events. Each render parses Item.PresentedJson
 * afresh through StoredView, so nothing is cached between renders. When the parsed view reports no
 * content, the output falls back to the item's summary text, and failing that to a No content
 * line.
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
    /// The full presenter-derived <see cref="PresentedView"/> body,
    /// shared by every detail/lifecycle surface (row click view,
    /// activity detail Summary + Timeline, the per-record timeline
    /// entries' "complete item" section). No URL-exclusive actions —
    /// the nav block (Open / Reply / Approve links) stays at each
    /// surface's call site.
    /// </summary>
    [Authorize]
    public class PresentedViewDetail : ComponentBase
    {
        [Parameter, EditorRequired] public UiInboxItem Item { get; set; } = default!;

        /// <summary>
        /// When false, the ChipFact bridge/indicator chip row is
        /// suppressed — for callers (the row-click view) that already
        /// surface the same chips in their own header via the
        /// strategy's TrailingChips.
        /// </summary>
        [Parameter] public bool ShowChips { get; set; } = true;

        /// <summary>
        /// Number of events mentioned under the body; zero or a negative value hides that line.
        /// </summary>
        [Parameter] public int TimelineCount { get; set; }

        /// <summary>
        /// Static Web-default options, the same settings PresentedTimelineEntry uses to read the
        /// same JSON.
        /// </summary>
        private static readonly JsonSerializerOptions PresentedViewJsonOptions = new(JsonSerializerDefaults.Web);

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Parsed on every render rather than in a lifecycle method, so the output always
            // follows the current Item without extra state.
            var view = StoredView();
            if (view.HasContent)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "col");
                __builder.AddAttribute(2, "style", "gap:14px");

                // Chips render only when the caller leaves ShowChips true and the view holds at
                // least one.
                if (ShowChips && view.Chips.Count > 0)
                {
                    __builder.OpenElement(3, "div");
                    __builder.AddAttribute(4, "class", "row");
                    __builder.AddAttribute(5, "style", "flex-wrap:wrap;gap:6px");
                    foreach (var chip in view.Chips)
                    {
                        __builder.OpenElement(6, "span");
                        __builder.AddAttribute(7, "class", "chip " + ToneClass(chip.Tone));
                        __builder.AddContent(8, chip.Text);
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }

                if (view.Fields.Count > 0)
                {
                    __builder.OpenElement(9, "div");
                    __builder.AddAttribute(10, "class", "card");
                    foreach (var field in view.Fields)
                    {
                        __builder.OpenElement(11, "div");
                        __builder.AddAttribute(12, "class", "fld-row");
                        __builder.OpenElement(13, "div");
                        __builder.AddAttribute(14, "class", "muted");
                        __builder.AddContent(15, field.Label);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(16, "\r\n                        ");
                        __builder.OpenElement(17, "div");
                        // A field with a non-empty Url renders its value as a link opening in a
                        // new tab; otherwise the value is plain encoded text.
                        if (!string.IsNullOrEmpty(field.Url))
                        {
                            __builder.OpenElement(18, "a");
                            __builder.AddAttribute(19, "href", field.Url);
                            __builder.AddAttribute(20, "target", "_blank");
                            __builder.AddAttribute(21, "rel", "noopener");
                            __builder.AddContent(22, field.Value);
                            __builder.CloseElement();
                        }
                        else
                        {
                            __builder.AddContent(23, field.Value);
                        }
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }

                // Whitespace-only bodies are skipped; pre-wrap keeps the body's own line breaks
                // and spacing.
                if (!string.IsNullOrWhiteSpace(view.Body))
                {
                    __builder.OpenElement(24, "div");
                    __builder.AddAttribute(25, "style", "font-size:12px;color:var(--text-2);line-height:1.5;white-space:pre-wrap");
                    __builder.AddContent(26, view.Body);
                    __builder.CloseElement();
                }

                if (TimelineCount > 0)
                {
                    __builder.OpenElement(27, "div");
                    __builder.AddAttribute(28, "class", "muted");
                    __builder.AddAttribute(29, "style", "font-size:11px");
                    __builder.AddContent(30, TimelineCount);
                    __builder.AddContent(31, " event");
                    // Pluralises the noun: a count of 1 reads 1 event in this thread, a count of 3
                    // reads 3 events in this thread.
                    __builder.AddContent(32, TimelineCount == 1 ? "" : "s");
                    __builder.AddMarkupContent(33, " in this thread — see the Timeline tab\r\n            ");
                    __builder.CloseElement();
                }

                __builder.CloseElement(); // root
                // Returning here keeps the summary and No content fallbacks below from rendering
                // next to the view.
                return;
            }

            // Reached only when the view has no content, for example blank or unparsable
            // PresentedJson on an item that still has summary text.
            if (!string.IsNullOrEmpty(Item?.Summary))
            {
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "style", "font-size:13px");
                __builder.AddContent(36, Item.Summary);
                __builder.CloseElement();
                return;
            }

            __builder.AddMarkupContent(37, "<div class=\"muted\" style=\"font-size:12px\">No content.</div>");
        }

        /// <summary>
        /// Blank input, a JSON null literal or malformed JSON becomes an empty view for the item's
        /// content type, or generic when that is null; a null Item also ends in the empty view.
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
