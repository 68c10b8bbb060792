/*
 * Renders a read-only summary of a Jira issue from an inbox item's stored JSON: the issue key,
 * status and priority chips, an optional link into the Jira site, the summary line, and a card of
 * assignee, reporter, updated time and labels. The site base for the link comes from the
 * WorkspaceUrl parameter or, when that is empty, from a plugin configuration value read once
 * during initialisation into a private field. BuildRenderTree walks the payload through three
 * static helpers that turn any missing or wrongly typed node into null or an undefined element, so
 * a partial payload drops the affected rows.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.InboxRendering;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValraVan.UI.Components.Shared.Inbox
{
    /// <summary>
    /// Detail render-strategy for jira <c>issue</c> InboxItems. Surfaces
    /// the normalised issue summary (key, status, priority, people,
    /// updated time, labels). Sits inside
    /// <see cref="ActivityDetail"/>'s tab body.
    /// </summary>
    [Authorize]
    public class JiraIssueDetail : ComponentBase
    {
        [Parameter] public UiInboxItem? Item { get; set; }

        /// <summary>
        /// Tenant base URL of the Jira site; used to build
        /// the "open in Jira" deep link. Optional; falls back to the
        /// plugin configuration when not supplied.
        /// </summary>
        [Parameter] public string? WorkspaceUrl { get; set; }

        [Inject] private IUiPluginConfigService PluginConfig { get; set; } = default!;

        // Resolved from the plugin configuration. Used when the caller
        // doesn't pass WorkspaceUrl explicitly (the typical case from the
        // generic ActivityDetail strategy host).
        private string? _resolvedWorkspaceUrl;

        /// <summary>
        /// Runs once per instance, and only an empty parameter at this point triggers the
        /// configuration read; a WorkspaceUrl supplied later still wins at render time because
        /// BuildRenderTree checks the parameter first.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Only fall through to the config read when the explicit
            // [Parameter] wasn't passed.
            if (!string.IsNullOrEmpty(WorkspaceUrl)) return;
            try
            {
                _resolvedWorkspaceUrl = await PluginConfig
                    .GetEffectiveValueAsync("jira", "Plugins:Jira:WorkspaceUrl");
            }
            catch
            {
                // A failed configuration read is not surfaced; with no workspace base the link
                // computed in BuildRenderTree stays null and the Open in Jira button is left out.
                _resolvedWorkspaceUrl = null;
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // Without an item or parsed content nothing else can be read, so one placeholder line
            // is emitted and the rest of the tree is skipped.
            if (Item is null || Item.ContentJson is null)
            {
                __builder.AddMarkupContent(0, "<div class=\"muted fs-12\">No payload.</div>");
                return;
            }
            var root = Item.ContentJson.RootElement;
            // A missing or non-object issue node becomes default(JsonElement), whose ValueKind is
            // Undefined; the helpers treat that like an absent node, so every later lookup on it
            // yields null.
            var issue = root.TryGetProperty("issue", out var i) && i.ValueKind == JsonValueKind.Object ? i : default;
            var fields = issue.ValueKind == JsonValueKind.Object && issue.TryGetProperty("fields", out var f) ? f : default;

            // Example: an issue holding only key ABC-1 and no fields object gives key ABC-1 and
            // null for everything else, so the header shows just the key and the card is emitted
            // empty.
            var key      = StringField(issue, "key");
            var summary  = StringField(fields, "summary");
            // Status, priority and people are nested objects; NestedObject returns Undefined when
            // one is missing or JSON null, which StringField turns into null, so an unassigned
            // issue drops its Assignee row.
            var status   = StringField(NestedObject(fields, "status"), "name");
            var priority = StringField(NestedObject(fields, "priority"), "name");
            var assignee = StringField(NestedObject(fields, "assignee"), "displayName");
            var reporter = StringField(NestedObject(fields, "reporter"), "displayName");
            var updated  = StringField(fields, "updated");

            var workspace = !string.IsNullOrEmpty(WorkspaceUrl) ? WorkspaceUrl : _resolvedWorkspaceUrl;
            // The link needs both a workspace base and a key; trailing slashes are trimmed so the
            // path is not doubled, e.g. a base ending in a slash plus key ABC-1 gives the base
            // without that slash followed by /browse/ABC-1.
            var link = !string.IsNullOrEmpty(workspace) && !string.IsNullOrEmpty(key)
                ? workspace!.TrimEnd('/') + "/browse/" + key
                : null;

            var labels = NestedArray(fields, "labels");

            // Sequence numbers are fixed per source position and must stay unique within this
            // method, because Blazor's diff matches frames by them across renders; inside the
            // labels loop the same numbers repeat for each label.
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "col");
            __builder.AddAttribute(3, "style", "gap:12px");

            // Header: key + status + priority + open-in-Jira button.
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "row");
            __builder.AddAttribute(6, "style", "gap:8px;flex-wrap:wrap;align-items:center");

            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "style", "font-size:15px;font-weight:600");
            // AddContent writes text, not markup, so payload strings are HTML-encoded; a missing
            // key shows the (no key) placeholder instead of an empty heading.
            __builder.AddContent(9, key ?? "(no key)");
            __builder.CloseElement();

            if (!string.IsNullOrEmpty(status))
            {
                __builder.OpenElement(10, "span");
                // The chip's tone class is chosen from the status text by WorkItemChips; the text
                // itself is shown unchanged.
                __builder.AddAttribute(11, "class", "chip " + WorkItemChips.RemoteStatus(status));
                __builder.AddContent(12, status!);
                __builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(priority))
            {
                __builder.OpenElement(13, "span");
                __builder.AddAttribute(14, "class", "chip " + WorkItemChips.Priority(priority));
                __builder.AddContent(15, priority!);
                __builder.CloseElement();
            }
            __builder.AddMarkupContent(16, "<div class=\"spacer\"></div>");
            if (link is not null)
            {
                __builder.OpenElement(17, "a");
                __builder.AddAttribute(18, "class", "btn btn-sm");
                __builder.AddAttribute(19, "href", link);
                __builder.AddAttribute(20, "target", "_blank");
                __builder.AddAttribute(21, "rel", "noopener");
                __builder.OpenComponent<GfIcon>(22);
                __builder.AddComponentParameter(23, "Name", (object)"external");
                __builder.AddComponentParameter(24, "Size", (object)12);
                __builder.CloseComponent();
                __builder.AddMarkupContent(25, " Open in Jira\r\n            ");
                __builder.CloseElement();
            }
            __builder.CloseElement(); // header

            // Each optional block here and in the card is emitted only for a non-empty value, so
            // absent data leaves no empty label rows.
            if (!string.IsNullOrEmpty(summary))
            {
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "style", "font-size:13px;line-height:1.5");
                __builder.AddContent(28, summary!);
                __builder.CloseElement();
            }

            // Detail grid: assignee / reporter / updated / labels.
            __builder.OpenElement(29, "div");
            __builder.AddAttribute(30, "class", "card");

            if (!string.IsNullOrEmpty(assignee))
            {
                __builder.OpenElement(31, "div");
                __builder.AddAttribute(32, "class", "fld-row");
                __builder.AddMarkupContent(33, "<div class=\"muted\">Assignee</div>");
                __builder.OpenElement(34, "div");
                __builder.AddContent(35, assignee!);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(reporter))
            {
                __builder.OpenElement(36, "div");
                __builder.AddAttribute(37, "class", "fld-row");
                __builder.AddMarkupContent(38, "<div class=\"muted\">Reporter</div>");
                __builder.OpenElement(39, "div");
                __builder.AddContent(40, reporter!);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(updated))
            {
                __builder.OpenElement(41, "div");
                __builder.AddAttribute(42, "class", "fld-row");
                __builder.AddMarkupContent(43, "<div class=\"muted\">Updated</div>");
                __builder.OpenElement(44, "div");
                // The updated value is shown exactly as stored in the payload, with no date
                // parsing or time-zone conversion.
                __builder.AddAttribute(45, "class", "mono dim");
                __builder.AddContent(46, updated!);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // labels is null when the node is missing or not an array, and the null-conditional
            // comparison is then false, so the row needs at least one string label.
            if (labels?.Count > 0)
            {
                __builder.OpenElement(47, "div");
                __builder.AddAttribute(48, "class", "fld-row");
                __builder.AddMarkupContent(49, "<div class=\"muted\">Labels</div>\r\n                ");
                __builder.OpenElement(50, "div");
                __builder.AddAttribute(51, "class", "row");
                __builder.AddAttribute(52, "style", "flex-wrap:wrap;gap:4px");
                foreach (var lbl in labels)
                {
                    __builder.OpenElement(53, "span");
                    __builder.AddAttribute(54, "class", "tag");
                    __builder.AddContent(55, lbl);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement(); // card

            __builder.CloseElement(); // root
        }

        /// <summary>
        /// Reads a property as display text: strings as-is, numbers as their raw JSON text (42
        /// stays 42, 1.50 stays 1.50), and booleans, objects, arrays or JSON null as null; a
        /// non-object input yields null.
        /// </summary>
        private static string? StringField(JsonElement el, string name)
        {
            if (el.ValueKind != JsonValueKind.Object) return null;
            if (!el.TryGetProperty(name, out var v)) return null;
            return v.ValueKind switch
            {
                JsonValueKind.String => v.GetString(),
                JsonValueKind.Number => v.GetRawText(),
                _ => null,
            };
        }

        /// <summary>
        /// Returns the named child only when it is an object, otherwise default(JsonElement), so
        /// calls chain straight into StringField without null checks.
        /// </summary>
        private static JsonElement NestedObject(JsonElement el, string name)
        {
            if (el.ValueKind != JsonValueKind.Object) return default;
            if (!el.TryGetProperty(name, out var v)) return default;
            return v.ValueKind == JsonValueKind.Object ? v : default;
        }

        /// <summary>
        /// Keeps only the string items of an array, e.g. ["ui", 3, null, "bug"] yields ui and bug;
        /// an empty array yields an empty list, while a missing or non-array property yields null.
        /// </summary>
        private static List<string>? NestedArray(JsonElement el, string name)
        {
            if (el.ValueKind != JsonValueKind.Object) return null;
            if (!el.TryGetProperty(name, out var v)) return null;
            if (v.ValueKind != JsonValueKind.Array) return null;
            var list = new List<string>(v.GetArrayLength());
            foreach (var x in v.EnumerateArray())
                if (x.ValueKind == JsonValueKind.String) list.Add(x.GetString()!);
            return list;
        }
    }
}
