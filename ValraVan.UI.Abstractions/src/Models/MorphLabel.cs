namespace ValraVan.UI.Abstractions.Models
{
    /// <summary>
    /// Resolves a localized display label for a language and an optional morph tag. Pure,
    /// platform-independent: the caller passes the language, the morph tag, and its label rows;
    /// fallback chain is exact (lang,tag) → the generic label (lang, no tag) → the raw code as-is.
    /// </summary>
    public static class MorphLabel
    {
        public static string Resolve(
            IReadOnlyList<(string Lang, string Label, string? MorphTag)> labels,
            string lang,
            string? morphTag,
            string fallbackCode)
        {
            // Exact pass: a null morph tag matches only rows whose tag is also null, so it finds
            // the generic label here.
            foreach (var l in labels)
                if (string.Equals(l.Lang, lang, StringComparison.Ordinal)
                    && string.Equals(l.MorphTag, morphTag, StringComparison.Ordinal))
                    return l.Label;

            // Generic pass is reached only when no row has the requested tag; the first generic
            // row in list order wins.
            foreach (var l in labels)
                if (string.Equals(l.Lang, lang, StringComparison.Ordinal) && l.MorphTag is null)
                    return l.Label;

            // Returned unchanged when the list is empty or holds no row for the language at all.
            return fallbackCode;
        }
    }
}
