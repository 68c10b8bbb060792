using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// Plugin-tier envelope helpers. The merged-row envelope invariant (see
/// InboxFieldScope's contract) is produced in the plugin tier — the matching remote
/// record IS the plugin's own pull result.
/// </summary>
public static class InboxEnvelope
{
    /// <summary>
    /// Merge <paramref name="fetched"/> into the notification's stored envelope under
    /// <paramref name="key"/>: the envelope — own plugin content types AND the foreign
    /// enrichment (a computed [InboxEnriched] column's derived datum, when one landed in
    /// the same put) — already present SURVIVES, COMPLETE. The merged-row envelope
    /// invariant's producer: a bare single-key rewrite would kill every peer field on
    /// the aggregate's rows, and a whole-row enricher put would silently revert their
    /// states.
    /// </summary>
    public static string Merge(JsonDocument existing, string key, JsonElement fetched)
    {
        // A null or empty key throws before anything is written.
        ArgumentException.ThrowIfNullOrEmpty(key);
        using var buffer = new MemoryStream();
        using var json = new Utf8JsonWriter(buffer);
        json.WriteStartObject();
        // A null or non-object existing document is dropped, and the result then holds only the
        // fetched entry.
        if (existing is not null && existing.RootElement.ValueKind == JsonValueKind.Object)
        {
            // Matching is ordinal, so a key differing only in case survives beside the new one.
            foreach (var property in existing.RootElement.EnumerateObject())
                if (!string.Equals(property.Name, key, StringComparison.Ordinal))
                    property.WriteTo(json);
        }

        // Written last, so the key moves to the end of the object.
        json.WritePropertyName(key);
        fetched.WriteTo(json);
        json.WriteEndObject();
        // The writer buffers output, so it must flush before the stream is read.
        json.Flush();
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>
    /// The RemoteAggregate's own edit time, read tolerantly.
    /// </summary>
    public static DateTime? RemoteUpdatedAt(JsonElement entity)
    {
        if (entity.ValueKind != JsonValueKind.Object)
            return null;
        if (!entity.TryGetProperty("updated_at", out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        // A value with no offset is taken as UTC, and an offset value is converted to UTC.
        // Unparseable text gives null.
        return DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var dt) ? dt : null;
    }
}
