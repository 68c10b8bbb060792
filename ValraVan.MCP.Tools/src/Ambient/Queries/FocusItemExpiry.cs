using System.Text.Json;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Queries;

/// <summary>
/// Client-side expiry helpers for focus items whose metadata has been
/// hydrated into a dictionary.
/// </summary>
internal static class FocusItemExpiry
{
    /// <summary>
    /// Returns true if the item is past its TTL relative to <paramref name="now"/>.
    /// A null TTL or createdAt means "no expiry" (returns false).
    /// </summary>
    public static bool IsExpired(System.Collections.Generic.IDictionary<string, object> metadata, System.DateTime now)
    {
        // A null dictionary, a missing createdAt or an unparseable createdAt all count as not
        // expired. Items are kept rather than dropped.
        if (metadata == null)
        {
            return false;
        }

        // Read before createdAt. A missing or unreadable ttl gives null, which the overload below
        // treats as no expiry.
        var ttl = ReadTtl(metadata);
        if (!metadata.TryGetValue("createdAt", out var objCreated))
        {
            return false;
        }

        string? createdStr;
        switch (objCreated)
        {
            case string s:
                createdStr = s;
                break;
            // A JSON string element is unwrapped with GetString, because ToString would not return
            // its plain text. Other kinds fall back to ToString.
            case JsonElement { ValueKind: JsonValueKind.String } el:
                createdStr = el.GetString();
                break;
            default:
                createdStr = objCreated?.ToString();
                break;
        }

        // A timestamp without an offset is taken as UTC, and one with an offset is converted to
        // UTC. This keeps the subtraction from now consistent, assuming now is UTC.
        if (!DateTime.TryParse(
            createdStr,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
            out var createdAt))
        {
            // Unparseable createdAt → we cannot decide; keep the item so the
            // caller can decide rather than dropping it silently.
            return false;
        }

        return IsExpired(ttl, createdAt, now);
    }

    /// <summary>
    /// Direct (ttlSeconds, createdAt, now) variant for callers that already
    /// hold a parsed CreatedAt — no JSON parsing required.
    /// </summary>
    public static bool IsExpired(double? ttlSeconds, DateTime createdAt, DateTime now)
    {
        // A zero or negative TTL means no expiry, not already expired.
        if (ttlSeconds is null or <= 0)
        {
            return false;
        }
        // The boundary counts as expired. With ttl 60, an item created at 12:00:00 is expired at
        // exactly 12:01:00.
        return (now - createdAt).TotalSeconds >= ttlSeconds.Value;
    }

    private static double? ReadTtl(System.Collections.Generic.IDictionary<string, object> metadata)
    {
        if (!metadata.TryGetValue("ttl", out var raw))
        {
            return null;
        }

        // Numeric and string forms are both accepted, whether boxed or as JsonElement. A
        // non-numeric string or any other type gives null, so the item never expires.
        return raw switch
        {
            int i => i,
            long l => l,
            double d => d,
            string s when double.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
            JsonElement { ValueKind: JsonValueKind.Number } el => el.GetDouble(),
            JsonElement { ValueKind: JsonValueKind.String } el
                when double.TryParse(el.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) => d,
            _ => null,
        };
    }
}
