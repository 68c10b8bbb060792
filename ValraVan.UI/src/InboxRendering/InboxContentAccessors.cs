/*
 * Pulls display strings, lists and counts out of an inbox item's parsed JSON content for
 * renderers, without touching anything beyond that document. Each accessor starts at the root
 * element and follows property names in order. It stops on the first missing property or
 * non-object step and returns a sentinel instead of throwing: Missing for strings, an empty list,
 * or 0. RichText and the private WalkAdf/WalkChildren pair flatten an ADF-style node tree,
 * recursing depth-first, into plain text with light markdown markers. Every member is static, and
 * no state is shared between calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Components.InboxRendering;

/// <summary>
/// Tier-aware accessors over <see cref="UiInboxItem.ContentJson"/> — the renderers read
/// the item's own <c>content</c>; they never reach back to the object model (§7).
/// Paths are lower-camel JSON property names navigated in order.
/// </summary>
public static class InboxContentAccessors
{
    /// <summary>
    /// Sentinel returned by the string accessors whenever a value is absent or not representable as
    /// text; ContentDate checks for it to skip parsing.
    /// </summary>
    public const string Missing = "—";

    /// <summary>
    /// An empty path reads the root itself. Numbers and booleans come back as their raw JSON text,
    /// so 3.50 stays "3.50" and true becomes "true". Objects, arrays and JSON null yield Missing.
    /// </summary>
    public static string ContentField(this UiInboxItem item, params string[] path)
    {
        if (item?.ContentJson is null)
            return Missing;
        var node = item.ContentJson.RootElement;
        foreach (var p in path)
        {
            // The kind check must come first because JsonElement.TryGetProperty throws when the
            // element is not an object.
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(p, out var next))
                return Missing;
            node = next;
        }

        return node.ValueKind switch
        {
            JsonValueKind.String => node.GetString() ?? Missing,
            JsonValueKind.Number => node.GetRawText(),
            JsonValueKind.True or JsonValueKind.False => node.GetRawText(),
            _ => Missing
        };
    }

    /// <summary>A JSON array of plain strings, or of objects where <paramref name="childPath"/> picks a string.</summary>
    public static List<string> ContentList(this UiInboxItem item, string field, string? childPath = null)
    {
        if (item?.ContentJson is null)
            return [];
        var root = item.ContentJson.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(field, out var arr) ||
            arr.ValueKind != JsonValueKind.Array)
            return [];

        // Capacity is sized from the array length, but entries that project to null or an empty
        // string are skipped, so the result can be shorter than the array.
        var list = new List<string>(arr.GetArrayLength());
        foreach (var el in arr.EnumerateArray())
        {
            string? value = null;
            // Without childPath only string entries count; with it only object entries having that
            // property count. Non-string child values keep their raw JSON text, e.g. {"id":7} with
            // childPath "id" gives "7".
            if (childPath is null && el.ValueKind == JsonValueKind.String)
                value = el.GetString();
            else if (childPath is not null && el.ValueKind == JsonValueKind.Object &&
                     el.TryGetProperty(childPath, out var child))
                value = child.ValueKind == JsonValueKind.String ? child.GetString() : child.GetRawText();
            if (!string.IsNullOrEmpty(value))
                list.Add(value);
        }

        return list;
    }

    /// <summary>Locale-formatted date/time, falling back to the raw string when unparsable.</summary>
    public static string ContentDate(this UiInboxItem item, params string[] path)
    {
        // ContentField already maps absent and non-scalar values to Missing, so only scalars reach
        // the parse.
        var raw = item.ContentField(path);
        if (raw == Missing)
            return raw;
        // Parsing uses the current culture, and the result is converted to local time and printed
        // with the "g" short date plus short time pattern. Unparsable text such as "soon" is
        // returned unchanged.
        return DateTimeOffset.TryParse(raw, out var when)
            ? when.LocalDateTime.ToString("g", CultureInfo.CurrentCulture)
            : raw;
    }

    // ─── path-aware + rich-text accessors (for sibling-authored ADF content; null-safe) ───

    /// <summary>
    /// A string list at an arbitrary JSON path (e.g. <c>["comments","items"]</c> or <c>["links"]</c>),
    /// projecting <paramref name="childPath"/> when the entries are objects. Missing/non-array → empty.
    /// </summary>
    public static List<string> ContentListAt(this UiInboxItem item, string[] path, string? childPath = null)
    {
        // Same projection rules as ContentList, but reached through a multi-segment path; an empty
        // path treats the root itself as the array.
        if (item?.ContentJson is null)
            return [];
        var node = item.ContentJson.RootElement;
        foreach (var p in path)
        {
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(p, out var next))
                return [];
            node = next;
        }

        if (node.ValueKind != JsonValueKind.Array)
            return [];
        var list = new List<string>(node.GetArrayLength());
        foreach (var el in node.EnumerateArray())
        {
            string? value = null;
            if (childPath is null && el.ValueKind == JsonValueKind.String)
                value = el.GetString();
            else if (childPath is not null && el.ValueKind == JsonValueKind.Object &&
                     el.TryGetProperty(childPath, out var child))
                value = child.ValueKind == JsonValueKind.String ? child.GetString() : child.GetRawText();
            if (!string.IsNullOrEmpty(value))
                list.Add(value);
        }

        return list;
    }

    /// <summary>Array length at a path; 0 when missing/non-array.</summary>
    public static int ContentCountAt(this UiInboxItem item, params string[] path)
    {
        // Absent paths, objects and scalars all give 0, so a caller cannot tell an empty array
        // from a missing one.
        if (item?.ContentJson is null)
            return 0;
        var node = item.ContentJson.RootElement;
        foreach (var p in path)
        {
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(p, out var next))
                return 0;
            node = next;
        }

        return node.ValueKind == JsonValueKind.Array ? node.GetArrayLength() : 0;
    }

    /// <summary>
    /// Reduces a rich-text value to plain text: a bare string as-is, or an Atlassian Document
    /// Format (ADF) object walked node-by-node (paragraphs → line breaks, text leaves). Missing →
    /// <see cref="Missing"/>. The one place ADF nesting is unfolded for display.
    /// </summary>
    public static string ContentRichText(this UiInboxItem item, params string[] path)
    {
        if (item?.ContentJson is null)
            return Missing;
        var node = item.ContentJson.RootElement;
        foreach (var p in path)
        {
            if (node.ValueKind != JsonValueKind.Object || !node.TryGetProperty(p, out var next))
                return Missing;
            node = next;
        }

        // RichText returns null for numbers, booleans, JSON null, arrays and objects that flatten
        // to whitespace; all of these surface as Missing.
        return RichText(node) ?? Missing;
    }

    /// <summary>A single JSON node reduced to plain text — string as-is, ADF object walked — or null.</summary>
    public static string? RichText(JsonElement node)
    {
        if (node.ValueKind == JsonValueKind.String)
            return node.GetString();
        if (node.ValueKind != JsonValueKind.Object)
            return null;
        var sb = new StringBuilder();
        WalkAdf(node, sb, 0, null);
        // Trimming removes the leading newline emitted by headings and blockquotes and the
        // trailing newline after the last paragraph.
        var text = sb.ToString().Trim();
        return text.Length == 0 ? null : text;
    }

    private static void WalkAdf(JsonElement node, StringBuilder sb, int depth, string? listPrefix)
    {
        // Depth grows by one per WalkChildren level. Subtrees below 32 levels are silently
        // dropped, truncating output instead of recursing without limit.
        if (depth > 32) // defensive bound against pathological nesting
            return;
        if (node.ValueKind != JsonValueKind.Object)
            return;
        var type = node.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
        switch (type)
        {
            case "text":
                var literal = node.TryGetProperty("text", out var txt) ? txt.GetString() ?? "" : "";
                // Only the first matching mark is rendered, checked as code, then strong, then em;
                // text marked both strong and em prints as **x**.
                if (HasMark(node, "code"))
                    sb.Append('`').Append(literal).Append('`');
                else if (HasMark(node, "strong"))
                    sb.Append("**").Append(literal).Append("**");
                else if (HasMark(node, "em"))
                    sb.Append('*').Append(literal).Append('*');
                else
                    sb.Append(literal);
                return;
            case "hardBreak":
                sb.Append('\n');
                return;
            case "rule":
                sb.Append("\n---\n");
                return;
            case "mention":
                // Uses attrs.text when present, otherwise the literal placeholder "@mention".
                sb.Append(node.TryGetProperty("attrs", out var ma) && ma.TryGetProperty("text", out var ment)
                    ? ment.GetString()
                    : "@mention");
                return;
            case "emoji":
                sb.Append(node.TryGetProperty("attrs", out var ea) && ea.TryGetProperty("shortName", out var sn)
                    ? sn.GetString()
                    : "");
                return;
            case "codeBlock":
                sb.Append("\n```\n");
                WalkChildren(node, sb, depth, null);
                sb.Append("\n```\n");
                return;
            case "heading":
                sb.Append('\n');
                // The level comes from attrs.level clamped to 1..6, so level 9 prints "######" and
                // a missing level prints "#".
                var hLevel = node.TryGetProperty("attrs", out var ha) && ha.TryGetProperty("level", out var hl) &&
                             hl.TryGetInt32(out var lv)
                    ? Math.Clamp(lv, 1, 6)
                    : 1;
                sb.Append(new string('#', hLevel)).Append(' ');
                WalkChildren(node, sb, depth, null);
                sb.Append('\n');
                return;
            case "paragraph":
                WalkChildren(node, sb, depth, null);
                sb.Append('\n');
                return;
            case "blockquote":
                sb.Append("\n> ");
                WalkChildren(node, sb, depth, null);
                sb.Append('\n');
                return;
            case "bulletList":
                // The list node hands its prefix to its direct children. listItem consumes it and
                // passes null further down, so paragraphs inside an item are not prefixed again.
                // Ordered lists print "1. " before every item.
                WalkChildren(node, sb, depth, "- ");
                return;
            case "orderedList":
                WalkChildren(node, sb, depth, "1. ");
                return;
            case "listItem":
                sb.Append(listPrefix ?? "- ");
                WalkChildren(node, sb, depth, null);
                // Ends each item on its own line when its children were bare inline text with no
                // paragraph to supply the newline.
                if (sb.Length > 0 && sb[^1] != '\n')
                    sb.Append('\n');
                return;
            default:
                // Unknown types, including a root "doc" node and nodes with no string type, just
                // recurse and forward listPrefix. That way a wrapper between a list and its items
                // keeps the prefix.
                WalkChildren(node, sb, depth, listPrefix);
                return;
        }
    }

    private static void WalkChildren(JsonElement node, StringBuilder sb, int depth, string? listPrefix)
    {
        // A node with no content array is treated as a leaf and appends nothing.
        if (!node.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
            return;
        foreach (var child in content.EnumerateArray())
            WalkAdf(child, sb, depth + 1, listPrefix);
    }

    private static bool HasMark(JsonElement node, string mark)
    {
        // Text without a marks array is treated as unmarked.
        if (!node.TryGetProperty("marks", out var marks) || marks.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var m in marks.EnumerateArray())
            if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("type", out var mt) &&
                mt.GetString() == mark)
                return true;
        return false;
    }
}
