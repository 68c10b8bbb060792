using System.Text.Json;

namespace ValraVan.Domain.Inbox;

/// <summary>
/// Content equality for a remote snapshot body, compared as parsed JSON.
/// Parsing collapses formatting such as whitespace, so the same value fetched in a
/// different serialization still matches.
/// </summary>
public static class RemoteSnapshotContent
{
    /// <summary>
    /// Null is not a JSON value here; callers passing null get true, so a missing incoming body
    /// never forces a replacement.
    /// </summary>
    public static bool Matches(string? stored, JsonDocument? incoming)
    {
        if (incoming is null)
            return true;

        // An empty or blank stored body holds no JSON to compare, so any incoming document differs
        // from it.
        if (string.IsNullOrWhiteSpace(stored))
            return false;

        try
        {
            using var current = JsonDocument.Parse(stored);
            // DeepEquals compares values, not text: spacing differences vanish, while differing
            // values or array order do not match.
            return JsonElement.DeepEquals(current.RootElement, incoming.RootElement);
        }
        catch (JsonException)
        {
            // A stored body that no longer parses cannot be proven to match.
            return false;
        }
    }
}
