using System.Collections.Generic;
using System.Globalization;

namespace ValraVan.UI.Abstractions.Localization;

/// <summary>
/// The platform's KNOWN set of languages — its vocabulary, not a UI list. It IS the floor:
/// the selection model falls back here when a tenant configures nothing, so every tenant gets
/// a usable platform without configuring anything, and the UI language picker offers exactly
/// these. A tenant narrows/overrides with settings; it never has to name a language the
/// platform doesn't already know.
/// </summary>
public static class KnownLanguages
{
    /// <summary>The floor — the one language every instance has. A floor, not a default.</summary>
    public const string Floor = "en";

    /// <summary>
    /// Resolve a tag tolerantly to a KNOWN language: exact match wins, else same-primary-subtag
    /// ("en-GB" → "en").
    /// Null when the tag isn't one the platform knows.
    /// </summary>
    public static KnownLanguage? Resolve(string? tag)
    {
        // Null or whitespace tags resolve to nothing, so callers fall through to the next layer
        // instead of matching the floor by accident.
        if (string.IsNullOrWhiteSpace(tag)) return null;
        var normalized = tag.Trim().ToLowerInvariant();
        // Exact match is tried first so "sr-latn" returns itself before the primary-subtag pass
        // could pick another "sr" entry.
        foreach (var l in All) if (l.Tag == normalized) return l;
        var primary = normalized.Split('-')[0];
        // Compares primary subtags on both sides, so "en-GB" → "en" and "sr" → "sr-latn"; with two
        // entries sharing a primary, list order decides.
        foreach (var l in All) if (l.Tag.Split('-')[0] == primary) return l;
        return null;
    }

    /// <summary>
    /// The platform vocabulary. Each entry binds tag↔display↔culture: one definition.
    /// </summary>
    public static readonly IReadOnlyList<KnownLanguage> All =
    [
        new("en", "English", CultureInfo.GetCultureInfo("en-US")),
        new("sr-latn", "Srpski (latinica)", CultureInfo.GetCultureInfo("sr-Latn-RS")),
    ];
}
