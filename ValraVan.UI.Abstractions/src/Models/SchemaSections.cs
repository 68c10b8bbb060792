using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Declarative surface for the Schema management group (classifications /
/// attributes / applicability / assets): one entry per section.
///
/// Routing: /apps/products/schema/{classifications|attributes|applicability|assets}.
/// The nav tree itself is derived, not a fixed enum — see
/// SchemaNav.Build.
/// </summary>
public static class SchemaSections
{
    /// <summary>
    /// Every section route is built from this prefix.
    /// </summary>
    public const string Base = "/apps/products/schema";

    /// <summary>
    /// First throws if the section has no entry in All.
    /// </summary>
    public static string RouteFor(SchemaSection section) =>
        Base + "/" + All.First(s => s.Section == section).Slug;

    public static SchemaSection? FromSlug(string? slug)
    {
        if (string.IsNullOrWhiteSpace(slug))
        {
            return null;
        }
        foreach (var info in All)
        {
            // Surrounding whitespace is ignored and case does not matter, so " Assets " maps to
            // Assets.
            if (string.Equals(info.Slug, slug.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return info.Section;
            }
        }
        return null;
    }

    /// <summary>
    /// Order here is the nav order; each section needs exactly one entry, and slugs must be
    /// distinct for FromSlug to round-trip.
    /// </summary>
    public static IReadOnlyList<SchemaSectionInfo> All { get; } =
        [
            new SchemaSectionInfo(SchemaSection.Classifications, "classifications", "Classifications", "tree"),
            new SchemaSectionInfo(SchemaSection.Attributes, "attributes", "Attributes", "tag"),
            new SchemaSectionInfo(SchemaSection.Applicability, "applicability", "Applicability", "filter"),
            new SchemaSectionInfo(SchemaSection.Assets, "assets", "Assets", "image"),
        ];
}
