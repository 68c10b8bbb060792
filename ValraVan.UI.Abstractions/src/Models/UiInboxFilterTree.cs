/*
 * Three nested records form a count tree: each source holds kinds, and each kind holds subtypes.
 */
namespace ValraVan.UI.Abstractions.Models;

public sealed record UiInboxFilterTreeNode(
    string Source,
    int Count,
    IReadOnlyList<UiInboxFilterKind> Kinds);

public sealed record UiInboxFilterKind(
    string Kind,
    int Count,
    IReadOnlyList<UiInboxFilterSubtype> Subtypes);

/// <summary>
/// Leaf level of the tree, with no children.
/// </summary>
public sealed record UiInboxFilterSubtype(string Subtype, int Count);
