namespace ValraVan.Application.Abstractions.Focus;

/// <summary>
/// The focus-slug namespace is shared with handler-reachable routes; a focus that claimed a reserved slug would
/// shadow the route until the focus was retired.
/// </summary>
public static class ReservedFocusSlugs
{
    public static bool IsReserved(string slug)
    {
        // Null, empty or whitespace slugs count as reserved, so callers never need a separate
        // blank check.
        if (string.IsNullOrWhiteSpace(slug)) return true;
        if (string.Equals(slug, "_default", StringComparison.Ordinal)) return true;
        if (string.Equals(slug, "default", StringComparison.OrdinalIgnoreCase)) return true;
        // Any leading underscore is reserved, which also covers "_default" in every casing.
        if (slug.StartsWith('_')) return true;
        return false;
    }
}
