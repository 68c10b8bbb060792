using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Builds the Schema section's left nav tree from attributes and their groups.
/// This is a pure data transform.
///
/// Tree shape:
///
///   One root per schema section (see <see cref="SchemaSections.All"/>).
///   Attributes
///     plain attribute     → {attributes route}/{code}/values
///     composite attribute → /apps/products/schema/composites/{code}
///     hierarchical attribute with values → children are the values that
///       have children of their own, flattened depth-first via
///       ValueTree.Flatten and linked with ?value={id}.
///
/// When attributes belong to known groups, each group gets a header node
/// (standalone attributes go under "General") and its attributes are placed
/// one level deeper.
/// </summary>
public static class SchemaNav
{
    /// <param name="currentPath">
    /// Current page path, optionally with a query string carrying value={id}.
    /// Used to mark the active section, attribute and value. Paths are compared
    /// case-insensitively against route fragments.
    /// </param>
    /// <param name="groups">
    /// Every attribute group. Attributes without a known group are standalone;
    /// the rest are listed under their group's header, with groups ordered by
    /// Sort and then by Code.
    /// </param>
    public static IReadOnlyList<SchemaNavNode> Build(
        IReadOnlyList<SchemaNavAttribute> attributes,
        string currentPath,
        IReadOnlyList<SchemaNavGroup>? groups = null)
    {
        // A null path is treated as empty, so nothing is marked active except a section whose
        // route is empty.
        var fullPath = currentPath ?? "";
        var q = fullPath.IndexOf('?');
        var path = q >= 0 ? fullPath[..q] : fullPath;
        string? currentValueId = null;
        if (q >= 0)
        {
            // Only the first "value" key counts; the name match is case-sensitive and a pair
            // without "=" is skipped.
            foreach (var pair in fullPath[(q + 1)..].Split('&'))
            {
                var eq = pair.IndexOf('=');
                if (eq >= 0 && string.Equals(pair[..eq], "value", StringComparison.Ordinal))
                {
                    currentValueId = Uri.UnescapeDataString(pair[(eq + 1)..]);
                    break;
                }
            }
        }

        var roots = new List<SchemaNavNode>(SchemaSections.All.Count);

        foreach (var section in SchemaSections.All)
        {
            var route = SchemaSections.RouteFor(section.Section);
            IReadOnlyList<SchemaNavNode> children = Array.Empty<SchemaNavNode>();
            var active = string.Equals(path, route, StringComparison.OrdinalIgnoreCase);
            string? selectedCode = null;

            if (section.Section == SchemaSection.Attributes)
            {
                // Attributes stays active on any page below its route, so composite and value
                // pages keep the section open.
                active = string.Equals(path, route, StringComparison.OrdinalIgnoreCase)
                         || path.StartsWith(route + "/", StringComparison.OrdinalIgnoreCase);
                var prefix = route + "/";
                if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                    && path.EndsWith("/values", StringComparison.OrdinalIgnoreCase))
                {
                    // For "/apps/products/schema/attributes/color/values" the inner part is
                    // "color/values", trimmed to the code "color".
                    var inner = path[prefix.Length..];
                    if (inner.EndsWith("/values", StringComparison.OrdinalIgnoreCase))
                    {
                        inner = inner[..^"/values".Length];
                        selectedCode = Uri.UnescapeDataString(inner);
                    }
                }

                // Groups in display order; standalone attrs (null/orphan group) at the root.
                var ordered = (groups ?? Array.Empty<SchemaNavGroup>())
                    .OrderBy(g => g.Sort)
                    .ThenBy(g => g.Code, StringComparer.Ordinal)
                    .ToList();
                // Duplicate group codes make ToDictionary throw, so codes must be unique.
                var groupNameByCode = ordered.ToDictionary(
                    g => g.Code, g => g.Name, StringComparer.Ordinal);
                var nodes = new List<SchemaNavNode>();
                // An attribute whose group code matches no known group is treated as standalone
                // rather than dropped.
                var standalone = (attributes ?? Array.Empty<SchemaNavAttribute>())
                    .Where(a => a.GroupCode == null || !groupNameByCode.ContainsKey(a.GroupCode))
                    .ToList();
                var byGroup = (attributes ?? Array.Empty<SchemaNavAttribute>())
                    .Where(a => a.GroupCode != null && groupNameByCode.ContainsKey(a.GroupCode))
                    .GroupBy(a => a.GroupCode!)
                    .ToDictionary(g => g.Key, g => g.ToList());

                // Without any grouped attribute no headers are emitted, even when groups exist.
                if (byGroup.Count == 0)
                {
                    // No grouped attributes → the plain flat nav.
                    nodes.AddRange(standalone.Select(attr => ToNode(attr)));
                }
                else
                {
                    if (standalone.Count > 0)
                    {
                        // Header nodes have an empty route, are never active and carry no
                        // children; attributes follow them as siblings at depth 1.
                        nodes.Add(new SchemaNavNode("General", "", false, Array.Empty<SchemaNavNode>()));
                        nodes.AddRange(standalone.Select(attr => ToNode(attr, 1)));
                    }

                    foreach (var g in ordered)
                    {
                        // Groups with no attributes get no header.
                        if (!byGroup.TryGetValue(g.Code, out var attrs))
                        {
                            continue;
                        }
                        nodes.Add(new SchemaNavNode(g.Name, "", false, Array.Empty<SchemaNavNode>()));
                        nodes.AddRange(attrs.Select(attr => ToNode(attr, 1)));
                    }
                }
                children = nodes;
            }

            roots.Add(new SchemaNavNode(section.Label, route, active, children));

            // Local function so it can read route, path, active and selectedCode of the current
            // section.
            SchemaNavNode ToNode(SchemaNavAttribute attr, int depth = 0)
            {
                var attrRoute = attr.IsComposite
                    ? "/apps/products/schema/composites/" + Uri.EscapeDataString(attr.Code)
                    : route + "/" + Uri.EscapeDataString(attr.Code) + "/values";
                // A composite is matched by path prefix alone, so it is active even outside the
                // attributes route; a plain attribute needs the section active and an exact,
                // case-sensitive code match.
                var attrActive = attr.IsComposite
                    ? path.StartsWith("/apps/products/schema/composites/" + Uri.EscapeDataString(attr.Code),
                        StringComparison.OrdinalIgnoreCase)
                    : active && string.Equals(selectedCode, attr.Code, StringComparison.Ordinal);

                IReadOnlyList<SchemaNavNode> kids = Array.Empty<SchemaNavNode>();
                if (attr.Hierarchical && attr.Values.Count > 0)
                {
                    // Hierarchical: values flattened depth-first from their
                    // ParentId links; only values that have children are listed.
                    var flat = ValueTree.Flatten(
                        attr.Values.Select(v => (v.Id, v.ParentId, v.Sort)).ToList());
                    // Duplicate value ids make ToDictionary throw.
                    var labelById = attr.Values.ToDictionary(v => v.Id, v => v.Label, StringComparer.Ordinal);
                    // Blank parent ids are ignored, so only ids actually referenced as parents end
                    // up listed.
                    var parentIds = attr.Values.Where(v => !string.IsNullOrWhiteSpace(v.ParentId))
                        .Select(v => v.ParentId!)
                        .ToHashSet(StringComparer.Ordinal);
                    kids = flat
                        .Where(fv => parentIds.Contains(fv.Id))
                        .Select(fv =>
                        {
                            var r = attrRoute + "?value=" + Uri.EscapeDataString(fv.Id);
                            // An empty or missing label falls back to the id.
                            var label = labelById.TryGetValue(fv.Id, out var l) && l.Length > 0 ? l : fv.Id;
                            // A value is active only on the attribute's own values page with a
                            // matching value id; child depth is one deeper than its flattened
                            // depth.
                            return new SchemaNavNode(label, r,
                                string.Equals(path, attrRoute, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(currentValueId, fv.Id, StringComparison.Ordinal),
                                Array.Empty<SchemaNavNode>(), fv.Depth + 1);
                        })
                        .ToList();
                }

                // An empty label falls back to the code.
                return new SchemaNavNode(
                    string.IsNullOrEmpty(attr.Label) ? attr.Code : attr.Label,
                    attrRoute, attrActive, kids, depth);
            }
        }

        return roots;
    }
}
