using System.Collections.Generic;
using System.Text.Json;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Parser that turns the structured envelope the admin API emits for a command's
/// validation outcome into a per-field <see cref="EditorErrorSet"/>. Accepts any
/// <see cref="JsonDocument.RootElement"/> so it doesn't depend on a specific
/// ProblemDetails shape; it reads an
/// <c>errors: [{ attr, code, message }]</c> array on the root object.
/// </summary>
public static class EditorErrorParser
{
    /// <summary>
    /// Parse the error payload.
    /// </summary>
    /// <param name="errorData">
    /// The JSON document the admin API emitted (ProblemDetails-shaped). May be
    /// null — falls through to the fallback message.
    /// </param>
    /// <param name="knownFields">
    /// Canonical camelCase field names the consumer's editors know about. Errors
    /// naming a field outside this set fall through to form-level.
    /// </param>
    /// <param name="fallbackMessage">
    /// Message used when no errors were extractable — typically the admin API
    /// response's <c>Detail</c> line.
    /// </param>
    public static EditorErrorSet Parse(
        JsonDocument? errorData,
        IReadOnlySet<string> knownFields,
        string? fallbackMessage)
    {
        // Field names match case-sensitively, so "Name" won't map to a known "name".
        Dictionary<string, string> perField = new(System.StringComparer.Ordinal);
        List<string> formMessages = [];

        if (errorData is not null
            && errorData.RootElement.ValueKind == JsonValueKind.Object
            && errorData.RootElement.TryGetProperty("errors", out JsonElement errors)
            && errors.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in errors.EnumerateArray())
            {
                // Entries that aren't objects, or that have no non-empty string "message", are
                // skipped entirely and count as neither field nor form errors.
                if (e.ValueKind != JsonValueKind.Object) continue;
                string? msg = Str(e, "message");
                if (string.IsNullOrEmpty(msg)) continue;

                // When "attr" is missing or not a string, "code" is tried as the field name. An
                // error with neither goes to form level.
                string? attr = Str(e, "attr") ?? Str(e, "code");
                if (!string.IsNullOrEmpty(attr) && knownFields.Contains(attr))
                {
                    // If several errors name the same field, the last one wins and the earlier
                    // ones are dropped.
                    perField[attr] = msg;
                }
                else
                {
                    formMessages.Add(msg);
                }
            }
        }

        // Form-level text is null only when some field got a message and nothing fell through.
        // With no usable errors at all, the fallback message is used, then "Validation failed.",
        // so the form never shows nothing.
        string? formLevel = formMessages.Count > 0
            ? string.Join(" · ", formMessages)
            : perField.Count > 0
                ? null
                : fallbackMessage ?? "Validation failed.";

        return new EditorErrorSet(perField, formLevel);
    }

    private static string? Str(JsonElement el, string name)
        => el.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
