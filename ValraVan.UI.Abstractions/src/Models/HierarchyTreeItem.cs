/*
 * Wraps an editor node with its child items, forming a recursive tree.
 */
namespace ValraVan.UI.Abstractions.Models;

public sealed record HierarchyTreeItem(
    EditorTreeNode Node,
    IReadOnlyList<HierarchyTreeItem> Children);
