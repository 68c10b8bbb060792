namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Canonical form of free inbox tags: trimmed, lower-case, blanks dropped, first occurrence kept.
/// </summary>
public static class InboxTagCanonicalizer
{
    public static string[] Canonicalize(IEnumerable<string>? tags) =>
        tags is null
            ? Array.Empty<string>()
            : tags.Where(t => !string.IsNullOrWhiteSpace(t))
                .Select(t => t.Trim().ToLowerInvariant())
                .Distinct(StringComparer.Ordinal)
                .ToArray();
}
