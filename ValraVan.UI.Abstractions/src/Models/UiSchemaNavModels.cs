using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Plan 57 addendum — tree node for the schema navigation drill-down.
/// <para>
/// The UI renders this as a nested breadcrumb or tree so the operator can
/// drill into a schema or enum value-set and drive navigation programmatically.
/// </para>
/// </summary>
/// <param name="Label">Display label for the node — schema name or enum value name.</param>
/// <param name="Route">
/// Drill-down route the UI navigates to on click. For schema nodes this
/// is the id of the nested schema; for enum-value nodes it is the
/// qualified enum value name.
/// </param>
/// <param name="Active">True for the node the user is currently focused on.</param>
/// <param name="Children">Child nodes — nested schemas or enum sub-values.</param>
/// <param name="Depth">Optional explicit nesting depth, useful when the UI flattens the tree for tabular rendering.</param>
public sealed record SchemaNavNode(
    string Label,
    string Route,
    bool Active,
    IReadOnlyList<SchemaNavNode> Children,
    int Depth = 0);

/// <summary>
/// Entry for the schema navigation drill-down state.
/// </summary>
/// <param name="Id">Stable identifier — schema id or enum value name.</param>
/// <param name="Label">Display label.</param>
/// <param name="ParentId">Parent schema id for nested children; null for top-level entries.</param>
/// <param name="Sort">Explicit ordering key.</param>
public sealed record SchemaNavValue(
    string Id,
    string Label,
    string? ParentId,
    int Sort);
