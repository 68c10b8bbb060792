using System.Text;
using System.Text.RegularExpressions;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Turns the rule editor's condition rows into inbox expression text
/// (<c>source == "github" &amp;&amp; !content_type.StartsWith("x")</c>) and back.
/// Over aggregates a field is written under its <see cref="UiInboxField.AggregatePath"/> when it has one.
/// </summary>
public static partial class InboxCondition
{
    private static readonly string[] TextTests = ["StartsWith", "EndsWith", "Contains"];

    /// <summary>The rows joined with &amp;&amp;; rows without a field, or text tests without a value, are left out.</summary>
    public static string Compose(IEnumerable<InboxConditionRow> rows, IReadOnlyList<UiInboxField> fields, bool overAggregates)
    {
        var parts = new List<string>();
        foreach (var row in rows)
        {
            if (string.IsNullOrWhiteSpace(row.Path)) continue;
            var path = ExpressionPath(row.Path, fields, overAggregates);
            var negated = row.Operator.StartsWith('!') && row.Operator != "!=";
            var op = negated ? row.Operator[1..] : row.Operator;
            if (op is "==" or "!=")
                parts.Add($"{path} {op} {(row.Value.Length == 0 ? "null" : Quote(row.Value))}");
            else if (TextTests.Contains(op) && row.Value.Length > 0)
                parts.Add($"{(negated ? "!" : "")}{path}.{op}({Quote(row.Value)})");
        }
        return string.Join(" && ", parts);
    }

    /// <summary>
    /// Rows that say the expression, or null when some part of it is not a row the builder can show
    /// (another operator, ||, or a field not in the catalog). Blank text gives no rows.
    /// </summary>
    public static IReadOnlyList<InboxConditionRow>? Recover(string? expression, IReadOnlyList<UiInboxField> fields, bool overAggregates)
    {
        var rows = new List<InboxConditionRow>();
        if (string.IsNullOrWhiteSpace(expression)) return rows;
        foreach (var part in SplitAnd(expression))
        {
            InboxConditionRow row;
            var m = ComparisonPattern().Match(part);
            if (m.Success)
                row = new InboxConditionRow
                {
                    Path = m.Groups["path"].Value,
                    Operator = m.Groups["op"].Value,
                    Value = m.Groups["str"].Success ? Unquote(m.Groups["str"].Value) : "",
                };
            else if ((m = TextTestPattern().Match(part)).Success)
            {
                var op = (m.Groups["not"].Success ? "!" : "") + m.Groups["method"].Value;
                if (op == "!EndsWith") return null;
                row = new InboxConditionRow { Path = m.Groups["path"].Value, Operator = op, Value = Unquote(m.Groups["str"].Value) };
            }
            else return null;

            var field = fields.FirstOrDefault(f =>
                string.Equals(ExpressionPath(f, overAggregates), row.Path, StringComparison.OrdinalIgnoreCase));
            if (field is null) return null;
            row.Path = field.Path;
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// The stored filter dimensions as expression text, and the names of those kept on the filter
    /// (Status, Priority, ContentType, CanonicalTag), which a saved filter matches through children.
    /// </summary>
    public static (string Composed, IReadOnlyList<string> Kept) FromDimensions(
        string? source, string? kind, string? status, string? priority, string? contentType,
        string? canonicalTag, IReadOnlyList<string>? excludeContentTypes)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(source)) parts.Add($"source == {Quote(source.Trim())}");
        if (!string.IsNullOrWhiteSpace(kind)) parts.Add($"kind == {Quote(kind.Trim())}");
        foreach (var excluded in excludeContentTypes ?? [])
            if (!string.IsNullOrWhiteSpace(excluded)) parts.Add($"!content_type.StartsWith({Quote(excluded.Trim())})");

        var kept = new List<string>();
        if (!string.IsNullOrWhiteSpace(status)) kept.Add("Status");
        if (!string.IsNullOrWhiteSpace(priority)) kept.Add("Priority");
        if (!string.IsNullOrWhiteSpace(contentType)) kept.Add("ContentType");
        if (!string.IsNullOrWhiteSpace(canonicalTag)) kept.Add("CanonicalTag");
        return (string.Join(" && ", parts), kept);
    }

    /// <summary>The one content type the rows' fields apply to, when a row's field is limited to a single type.</summary>
    public static string? ScopeFor(IEnumerable<InboxConditionRow> rows, IReadOnlyList<UiInboxField> fields) =>
        rows.Select(r => fields.FirstOrDefault(f => f.Path == r.Path))
            .Where(f => f is { AppliesTo.Count: 1 })
            .Select(f => f!.AppliesTo[0])
            .FirstOrDefault();

    private static string ExpressionPath(string path, IReadOnlyList<UiInboxField> fields, bool overAggregates)
    {
        var field = fields.FirstOrDefault(f => f.Path == path);
        return field is null ? path : ExpressionPath(field, overAggregates);
    }

    private static string ExpressionPath(UiInboxField field, bool overAggregates) =>
        overAggregates && !string.IsNullOrWhiteSpace(field.AggregatePath) ? field.AggregatePath : field.Path;

    private static string Quote(string value) =>
        "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static string Unquote(string body)
    {
        var sb = new StringBuilder(body.Length);
        for (var i = 0; i < body.Length; i++)
            sb.Append(body[i] == '\\' && i + 1 < body.Length ? body[++i] : body[i]);
        return sb.ToString();
    }

    /// <summary>Splits on &amp;&amp; outside string literals; each part trimmed.</summary>
    private static IEnumerable<string> SplitAnd(string expression)
    {
        var start = 0;
        var inString = false;
        for (var i = 0; i < expression.Length; i++)
        {
            var c = expression[i];
            if (inString && c == '\\') i++;
            else if (c == '"') inString = !inString;
            else if (!inString && c == '&' && i + 1 < expression.Length && expression[i + 1] == '&')
            {
                yield return expression[start..i].Trim();
                start = i + 2;
                i++;
            }
        }
        yield return expression[start..].Trim();
    }

    [GeneratedRegex("""^(?<path>[A-Za-z_][\w.]*)\s*(?<op>==|!=)\s*(?:"(?<str>(?:[^"\\]|\\.)*)"|null)$""")]
    private static partial Regex ComparisonPattern();

    [GeneratedRegex("""^(?<not>!)?\s*(?<path>[A-Za-z_][\w.]*)\.(?<method>StartsWith|EndsWith|Contains)\(\s*"(?<str>(?:[^"\\]|\\.)*)"\s*\)$""")]
    private static partial Regex TextTestPattern();
}
