using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Arranges an adjacency-list tree ("Editor" tree knowledge) into the generic
/// hierarchy-tree shape, so every consumer host renders the versioned-Deck tree —
/// grouped by the facets — exactly the same. Never mutates the input nodes
/// (presentation models copy, never alias).
/// </summary>
public static class HierarchyTreeBuilder
{
    /// <summary>
    /// Builds trees by walking child edges from absent-or-unknown roots, so a malformed
    /// tree never drops a node: every node whose edges reach a root is rendered exactly
    /// once, an orphan (parent id present in the tree but off every root's reachable set)
    /// is promoted to a root on the second pass, and a true cycle is broken by an
    /// ancestor on-path guard. R-UI-15 opaqueness — nodes are matched on
    /// <see cref="EditorTreeNode.ParentId"/>, never on a ULID's internal structure.
    /// </summary>
    public static IReadOnlyList<HierarchyTreeItem> Build(IReadOnlyList<EditorTreeNode> nodes)
    {
        if (nodes.Count == 0)
        {
            return [];
        }

        // ToDictionary throws on a duplicate Id, so ids must be unique per input list.
        var byId = nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        var childrenOf = new Dictionary<string, List<EditorTreeNode>>(StringComparer.Ordinal);
        var roots = new List<EditorTreeNode>();
        foreach (var node in nodes)
        {
            // A missing or unknown parent id makes the node a root, so it is never filed under a
            // parent that has no node.
            if (node.ParentId is null || !byId.ContainsKey(node.ParentId))
            {
                roots.Add(node);
                continue;
            }

            if (!childrenOf.TryGetValue(node.ParentId, out var siblings))
            {
                siblings = [];
                childrenOf[node.ParentId] = siblings;
            }

            siblings.Add(node);
        }

        // First pass: everything reachable going DOWN from a real root.
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        MarkReachable(roots, childrenOf, reachable, onPath: new HashSet<string>(StringComparer.Ordinal));

        // Second pass: anything the first pass missed is an orphan — its value names a
        // parent that is present in the tree but unreachable from any root. Render it as
        // the root it is and mark its subtree, so nodes below it are not promoted again;
        // the cycle guard below then keeps it from repeating itself if it points back
        // down the tree.
        foreach (var node in nodes)
        {
            // Nodes are visited in input order, so the first unreached member of a loop becomes
            // its root. A later member already marked by that walk is not promoted again.
            if (!reachable.Contains(node.Id))
            {
                roots.Add(node);
                MarkReachable([node], childrenOf, reachable, onPath: new HashSet<string>(StringComparer.Ordinal));
            }
        }

        // Each root starts with an empty path, so the same guard set is shared only down one
        // root's subtree.
        return BuildItems(roots, childrenOf, onPath: new HashSet<string>(StringComparer.Ordinal));
    }

    private static void MarkReachable(
        List<EditorTreeNode> nodes,
        Dictionary<string, List<EditorTreeNode>> childrenOf,
        HashSet<string> reachable,
        HashSet<string> onPath)
    {
        foreach (var node in nodes)
        {
            // Reached is checked first, so a node already reached on an earlier branch is skipped
            // before it touches onPath; a node reached through any edge is never walked twice.
            if (!reachable.Add(node.Id) || !onPath.Add(node.Id))
            {
                // Already reached, or a true cycle back to a node on the current path.
                continue;
            }

            if (childrenOf.TryGetValue(node.Id, out var siblings))
            {
                MarkReachable(siblings, childrenOf, reachable, onPath);
            }

            onPath.Remove(node.Id);
        }
    }

    private static List<HierarchyTreeItem> BuildItems(
        List<EditorTreeNode> nodes,
        Dictionary<string, List<EditorTreeNode>> childrenOf,
        HashSet<string> onPath)
    {
        var items = new List<HierarchyTreeItem>(nodes.Count);
        foreach (var node in nodes)
        {
            // This guard runs only in the final build, so a node listed under two parents would
            // appear twice; it stops only a loop back to an ancestor. For A→B→A promoted at A, B
            // renders under A and the edge back to A is dropped.
            if (!onPath.Add(node.Id))
            {
                // A cycle back to a node on the current path: stop rather than recurse.
                continue;
            }

            var children = childrenOf.TryGetValue(node.Id, out var siblings)
                ? BuildItems(siblings, childrenOf, onPath)
                : [];
            items.Add(new HierarchyTreeItem(node, children));

            onPath.Remove(node.Id);
        }

        return items;
    }
}
