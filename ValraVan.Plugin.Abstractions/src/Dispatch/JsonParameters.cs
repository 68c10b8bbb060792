using System.Text.Json;

namespace ValraVan.Plugin.Abstractions.Dispatch;

/// <summary>
/// Lenient parameter coercion for operation invocations (M2-015.1).
///
/// At the host boundary, operation parameters arrive as a <c>JsonElement</c>: real JSON over the Web
/// transport, but a native element over the MCP adapter + in-process chain. Because an MCP stdio client
/// cannot express a typed scalar, it sometimes sends a number as a quoted string (<c>"size": "16"</c>)
/// and a boolean gate as the text <c>"true"</c>. <see cref="JsonElement.GetInt32"/> /
/// <see cref="JsonElement.GetBoolean"/> then throw, so the value downstream (a window edge, the post-save
/// checkpoint validation) is silently lost. These helpers accept a number, a numeric string, and a
/// boolean / boolean-string, and report absence (the caller supplies a default, or throws a precise
/// error for a required value) instead of throwing on a well-typed mismatch.
/// </summary>
public static class JsonParameters
{
    /// <summary>Returns the named numeric parameter, or <paramref name="fallback"/> when absent or ill-typed.</summary>
    public static int Number(JsonElement parameters, string name, int fallback)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        // A null or empty name is rejected before any lookup, so a bad call site fails loudly
        // rather than quietly returning the fallback.
        return TryInt32(parameters, name, out var value) ? value : fallback;
    }

    /// <summary>
    /// Returns the named numeric parameter, throwing <see cref="KeyNotFoundException"/> with a precise,
    /// safe message when it is absent or not numeric.
    /// </summary>
    public static int RequiredNumber(JsonElement parameters, string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (TryInt32(parameters, name, out var value))
            return value;

        throw new KeyNotFoundException($"'{name}' is required and must be a number (received: {Describe(parameters, name)}).");
    }

    /// <summary>
    /// Returns the named boolean parameter, or <paramref name="fallback"/> when absent or ill-typed. A
    /// quoted "true"/"false" (the MCP-client coercion) is accepted as the boolean it spells.
    /// </summary>
    public static bool Flag(JsonElement parameters, string name, bool fallback)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (!TryGet(parameters, name, out var element))
            return fallback;

        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String when bool.TryParse(element.GetString(), out var text) => text,
            _ => fallback,
        };
    }

    /// <summary>
    /// Reports whether the named parameter is a number or a numeric string, writing it to
    /// <paramref name="value"/>. Any other kind (including a JSON boolean) is not a number.
    /// </summary>
    private static bool TryInt32(JsonElement parameters, string name, out int value)
    {
        value = 0;
        if (!TryGet(parameters, name, out var element))
            return false;

        // A JSON number outside the Int32 range, or with a fractional part such as 16.5, fails
        // TryGetInt32 and counts as absent. A string like " 16" or "-3" parses under Integer style
        // with invariant culture, so "16" gives 16 on any machine locale.
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.TryGetInt32(out value),
            JsonValueKind.String => int.TryParse(element.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value),
            _ => false,
        };
    }

    /// <summary>Reports whether the named parameter is present on the object.</summary>
    private static bool TryGet(JsonElement parameters, string name, out JsonElement element)
    {
        element = default;
        // A non-object payload, such as null, an array or a default element, reads as every
        // parameter being absent, so no accessor ever throws on its shape.
        return parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out element);
    }

    /// <summary>A short, safe description of what was received (never the raw payload).</summary>
    private static string Describe(JsonElement parameters, string name)
    {
        if (!TryGet(parameters, name, out var element))
            return "absent";

        // Only the one named value is echoed, quoted if it is text; any other kind is reported by
        // its kind name, for example "number" for 16.5 or "true" for a boolean.
        return element.ValueKind == JsonValueKind.String
            ? $"the text '{element.GetString()}'"
            : element.ValueKind.ToString().ToLowerInvariant();
    }
}
