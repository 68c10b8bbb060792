/*
 * Shows string-keyed rows as an HTML table, with columns gathered from the first rows and an
 * optional callback when a row is clicked. The static Parse turns a JSON data action result into
 * those rows, and the sidebar reads connection and database lists through it as well.
 */
using System.Text.Json;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.Plugin.SqlExplorer.UI;

/// <summary>
/// Tabular view over string rows; shows an empty state when there are
/// no rows and a dash for missing or null cells.
/// </summary>
public class SqlResultTable : ComponentBase
{
    [Parameter][EditorRequired]
    public IReadOnlyList<Dictionary<string, string?>> Rows { get; set; } = Array.Empty<Dictionary<string, string?>>();

    [Parameter]
    public EventCallback<Dictionary<string, string?>> OnRowClick { get; set; }

    [Parameter]
    public string EmptyMessage { get; set; } = "No rows.";

    /// <summary>Columns in first-seen order (first 25 rows sampled so a
    /// ragged row doesn't drop columns).</summary>
    private List<string> Columns
    {
        get
        {
            if (Rows.Count == 0) return new List<string>();
            // For example, rows {a,b} and {b,c} give columns a, b, c. A key that first appears
            // after row 25 gets no column. The list is rebuilt on every access: once for the
            // header and once per row.
            return Rows.Take(25).SelectMany(r => r.Keys).Distinct().ToList();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Rows.Count == 0)
        {
            builder.OpenComponent<GfEmptyState>(0);
            builder.AddComponentParameter(1, "Icon", "search");
            builder.AddComponentParameter(2, "Message", EmptyMessage);
            builder.AddComponentParameter(3, "Style", "padding:20px 12px");
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(4, "table");
        builder.AddAttribute(5, "class", "table");

        builder.OpenElement(6, "thead");
        builder.OpenElement(7, "tr");
        foreach (var column in Columns)
        {
            builder.OpenElement(8, "th");
            builder.AddContent(9, column);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n");

        builder.OpenElement(11, "tbody");
        foreach (var row in Rows)
        {
            builder.OpenElement(12, "tr");
            // Attached to every row, and invoking an EventCallback that has no delegate does
            // nothing.
            builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnRowClick.InvokeAsync(row)));
            // A null value makes Blazor omit the style attribute, so rows only show a pointer when
            // a handler is bound.
            builder.AddAttribute(14, "style", OnRowClick.HasDelegate ? "cursor:pointer" : null);
            foreach (var column in Columns)
            {
                builder.OpenElement(15, "td");
                builder.AddAttribute(16, "class", "mono fs-11");
                // A missing key and a JSON null both render the dim dash.
                if (row.TryGetValue(column, out var value) && value is not null)
                    builder.AddContent(17, value);
                else
                    builder.AddMarkupContent(18, "<span class=\"dim\">—</span>");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>Parse a dataset envelope into string rows; null-safe.
    /// Unwraps the <c>items</c> array when present, falls back to a bare
    /// array, ignores non-object rows.</summary>
    public static List<Dictionary<string, string?>> Parse(JsonDocument? doc)
    {
        var rows = new List<Dictionary<string, string?>>();
        if (doc is null) return rows;
        var root = doc.RootElement;
        // An object without an items property falls through to the array check and yields no rows.
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("items", out var items))
            root = items;
        if (root.ValueKind != JsonValueKind.Array) return rows;
        foreach (var row in root.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object) continue;
            // Keys are case-sensitive, so callers must use the exact column name, for example
            // "name".
            var d = new Dictionary<string, string?>(StringComparer.Ordinal);
            foreach (var p in row.EnumerateObject())
                d[p.Name] = p.Value.ValueKind switch
                {
                    JsonValueKind.String => p.Value.GetString(),
                    JsonValueKind.Null => null,
                    JsonValueKind.Undefined => null,
                    _ => p.Value.ToString(),
                };
            rows.Add(d);
        }
        return rows;
    }
}
