using System.Text.Json;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>Parses a catalog action's input_schema into typed form fields, so the catalog renders real inputs instead of a single JSON textarea. Anything it can't parse yields no fields (callers fall back to raw JSON).</summary>
public static class ActionSchemaForm
{
    /// <summary>
    /// Field order follows the order of the schema's "properties" object.
    /// </summary>
    public static IReadOnlyList<ActionFormField> Parse(string? inputSchema)
    {
        if (string.IsNullOrWhiteSpace(inputSchema)) return [];
        try
        {
            using var doc = JsonDocument.Parse(inputSchema);
            // A schema without an object-valued "properties" yields no fields, which sends callers
            // to the raw JSON fallback.
            if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("properties", out var props) || props.ValueKind != JsonValueKind.Object)
                return [];
            var required = new HashSet<string>(StringComparer.Ordinal);
            if (doc.RootElement.TryGetProperty("required", out var req) && req.ValueKind == JsonValueKind.Array)
                foreach (var r in req.EnumerateArray())
                    if (r.ValueKind == JsonValueKind.String) required.Add(r.GetString()!);
            var fields = new List<ActionFormField>();
            foreach (var p in props.EnumerateObject())
            {
                if (p.Value.ValueKind != JsonValueKind.Object) return [];
                // A missing or non-string "type", such as an array of types, is treated as
                // "string".
                var type = p.Value.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()! : "string";
                fields.Add(new ActionFormField(p.Name, type, required.Contains(p.Name)));
            }
            return fields;
        }
        catch (JsonException)
        {
            return [];
        }
    }
}
