using System;
using System.Text.Json;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ValraVan.UI.Components.Shared.Inbox
{
    /// <summary>
    /// Detail render-strategy for jira <c>worklog</c> InboxItems.
    /// Surfaces the worklog entry (author / time spent / started /
    /// comment). Sits inside <see cref="ActivityDetail"/>'s tab body.
    ///
    /// The parent issue key is read from the row's CorrelationId
    /// (<c>activity:jira:&lt;key&gt;</c>). While the tail is still an
    /// <c>issueid:</c> placeholder, only the numeric issue id from the
    /// payload is shown, with a hint that the row is still pending.
    /// </summary>
    [Authorize]
    public class JiraWorklogDetail : ComponentBase
    {
        [Parameter] public UiInboxItem? Item { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            if (Item is null || Item.ContentJson is null)
            {
                __builder.AddMarkupContent(0, "<div class=\"muted fs-12\">No payload.</div>");
                return;
            }
            var root = Item.ContentJson.RootElement;
            // A missing or non-object "worklog" leaves the kind Undefined, and every field below
            // then resolves to null.
            var worklog = root.TryGetProperty("worklog", out var w) && w.ValueKind == JsonValueKind.Object ? w : default;

            var author    = StringField(NestedObject(worklog, "author"), "displayName");
            // timeSpent comes back in two shapes: a clean "1h", "30m",
            // etc., or null with only timeSpentSeconds present. Render
            // whichever the tenant gave us; the seconds-only case shows
            // the raw seconds count.
            var timeSpent = StringField(worklog, "timeSpent")
                         ?? StringField(worklog, "timeSpentSeconds");
            var started   = StringField(worklog, "started");
            var comment   = StringField(worklog, "comment");
            var issueId  = StringField(worklog, "issueId");
            // The key comes from the correlation id, not the payload, so it only appears once the
            // row has been rethreaded onto its issue.
            var issueKey = ResolvedIssueKey(Item.CorrelationId);

            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "class", "col");
            __builder.AddAttribute(3, "style", "gap:12px");

            // Header: issue key when resolved, else the numeric issue id
            // when the payload carries one.
            __builder.OpenElement(4, "div");
            __builder.AddAttribute(5, "class", "row");
            __builder.AddAttribute(6, "style", "gap:8px");
            __builder.OpenComponent<GfIcon>(7);
            __builder.AddComponentParameter(8, "Name", (object)"audit");
            __builder.AddComponentParameter(9, "Size", (object)14);
            __builder.CloseComponent();
            __builder.AddMarkupContent(10, "\r\n        ");
            __builder.OpenElement(11, "span");
            __builder.AddAttribute(12, "style", "font-size:15px;font-weight:600");
            // Each header variant uses its own sequence number so the diff can swap between key,
            // id and plain title cleanly.
            if (!string.IsNullOrEmpty(issueKey))
                __builder.AddContent(13, "Worklog on " + issueKey);
            else if (!string.IsNullOrEmpty(issueId))
                __builder.AddContent(14, "Worklog on issue id " + issueId);
            else
                __builder.AddMarkupContent(15, "<span>Worklog</span>");
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(16, "\r\n\r\n    ");
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "card");

            if (!string.IsNullOrEmpty(author))
            {
                __builder.OpenElement(19, "div");
                __builder.AddAttribute(20, "class", "fld-row");
                __builder.AddMarkupContent(21, "<div class=\"muted\">Author</div>");
                __builder.OpenElement(22, "div");
                __builder.AddContent(23, author!);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(timeSpent))
            {
                __builder.OpenElement(24, "div");
                __builder.AddAttribute(25, "class", "fld-row");
                __builder.AddMarkupContent(26, "<div class=\"muted\">Time spent</div>");
                __builder.OpenElement(27, "div");
                __builder.OpenElement(28, "span");
                __builder.AddAttribute(29, "class", "chip info");
                __builder.AddContent(30, timeSpent!);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            if (!string.IsNullOrEmpty(started))
            {
                __builder.OpenElement(31, "div");
                __builder.AddAttribute(32, "class", "fld-row");
                __builder.AddMarkupContent(33, "<div class=\"muted\">Started</div>");
                __builder.OpenElement(34, "div");
                __builder.AddAttribute(35, "class", "mono dim");
                __builder.AddContent(36, started!);
                __builder.CloseElement();
                __builder.CloseElement();
            }
            // The pending-issue hint shows only when the header fell back to the numeric id. Once
            // a key resolves, this row disappears.
            if (string.IsNullOrEmpty(issueKey) && !string.IsNullOrEmpty(issueId))
            {
                // Parent-miss row: no issue key resolved yet, only the
                // numeric id. Show the operator what's pending.
                __builder.OpenElement(37, "div");
                __builder.AddAttribute(38, "class", "fld-row");
                __builder.AddMarkupContent(39, "<div class=\"muted\">Issue</div>\r\n                ");
                __builder.OpenElement(40, "div");
                __builder.AddAttribute(41, "class", "muted fs-11");
                __builder.AddMarkupContent(42, "\r\n                    id ");
                __builder.AddContent(43, issueId!);
                __builder.AddMarkupContent(44, " — issue webhook hasn't fired yet on this tenant; the row will rethread automatically once it does.\r\n                ");
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement(); // fld-row stack

            // The comment is rendered as text and only added when it is a JSON string. pre-wrap
            // keeps the author's line breaks.
            if (!string.IsNullOrEmpty(comment))
            {
                __builder.OpenElement(45, "div");
                __builder.AddAttribute(46, "class", "card");
                __builder.AddAttribute(47, "style", "padding:10px 12px;font-size:12px;line-height:1.6;color:var(--text-2);white-space:pre-wrap");
                __builder.AddContent(48, comment!);
                __builder.CloseElement();
            }

            __builder.CloseElement(); // root
        }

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

        private static JsonElement NestedObject(JsonElement el, string name)
        {
            if (el.ValueKind != JsonValueKind.Object) return default;
            if (!el.TryGetProperty(name, out var v)) return default;
            return v.ValueKind == JsonValueKind.Object ? v : default;
        }

        /// <summary>
        /// Only an ordinal, case-sensitive match on the exact prefix yields a key, e.g.
        /// "activity:jira:AB-12" gives "AB-12". "activity:jira:issueid:10042", another prefix, null
        /// and empty all give null.
        /// </summary>
        private static string? ResolvedIssueKey(string? correlationId)
        {
            // CorrelationIds of the form "activity:jira:<key>" carry the
            // resolved issue key; an "issueid:" tail means the issue
            // hasn't been resolved yet, so nothing is shown.
            if (string.IsNullOrEmpty(correlationId)) return null;
            const string prefix = "activity:jira:";
            if (!correlationId.StartsWith(prefix, StringComparison.Ordinal)) return null;
            var tail = correlationId[prefix.Length..];
            // A correlation id that is exactly the prefix returns an empty tail, and the callers
            // treat that the same as null.
            return tail.StartsWith("issueid:", StringComparison.Ordinal) ? null : tail;
        }
    }
}
