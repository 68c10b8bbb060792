using System;
using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Flattens parent-child self-joined nodes into a depth-first, sibling-ordered
/// list suitable for indented rendering. Each node is emitted once; nodes not
/// reachable from a root (for example parent cycles) are emitted afterwards
/// as roots in input order.
/// </summary>
public static class ValueTree
{
    /// <summary>
    /// Orders nodes depth-first by (ParentId ⇒ SortOrder). ParentId == null,
    /// self parent, or a missing parent remains a root.
    /// </summary>
    public static IReadOnlyList<(string Id, int Depth)> Flatten(
        IReadOnlyList<(string Id, string? ParentId, int SortOrder)> nodes)
    {
        // An empty input returns a shared empty array rather than allocating a list.
        if (nodes.Count == 0) return Array.Empty<(string, int)>();

        // Only ids present in this input count as parents, so a ParentId pointing outside the set
        // leaves the node a root instead of dropping it.
        var present = new HashSet<string>(nodes.Count, StringComparer.Ordinal);
        for (var i = 0; i < nodes.Count; i++) present.Add(nodes[i].Id);

        var childMap = new Dictionary<string, List<(string Id, int SortOrder, int Ord)>>(StringComparer.Ordinal);
        for (var i = 0; i < nodes.Count; i++)
        {
            var (id, parentId, so) = nodes[i];
            // A node naming itself as parent is treated as parentless; otherwise it would sit
            // under itself and never be reached from a root.
            var hasParent = parentId is not null && present.Contains(parentId) && !string.Equals(id, parentId, StringComparison.Ordinal);
            var effectiveParent = hasParent ? parentId! : null;
            if (effectiveParent is null) continue;
            if (!childMap.TryGetValue(effectiveParent, out var list))
                childMap[effectiveParent] = list = new List<(string, int, int)>();
            list.Add((id, so, i));
        }

        // Siblings sort by SortOrder, and ties keep input order through Ord, so equal SortOrder
        // values give a stable, repeatable layout.
        foreach (var kv in childMap.Values)
            kv.Sort((a, b) => a.SortOrder != b.SortOrder ? a.SortOrder.CompareTo(b.SortOrder) : a.Ord.CompareTo(b.Ord));

        var rootsBuf = new List<(string Id, int SortOrder, int Ord)>(nodes.Count);
        for (var i = 0; i < nodes.Count; i++)
        {
            var (id, parentId, so) = nodes[i];
            // This must test the same three conditions as the child map above; if the two
            // disagree, a node could be both a child and a root, or neither.
            if (parentId is null || !present.Contains(parentId) || string.Equals(id, parentId, StringComparison.Ordinal))
                rootsBuf.Add((id, so, i));
        }
        rootsBuf.Sort((a, b) => a.SortOrder != b.SortOrder ? a.SortOrder.CompareTo(b.SortOrder) : a.Ord.CompareTo(b.Ord));

        var result = new List<(string Id, int Depth)>(nodes.Count);
        var visited = new HashSet<string>(nodes.Count, StringComparer.Ordinal);

        void DfsInto(string id, int depth)
        {
            // The visited set keeps each id to one row: a duplicate id or a parent cycle stops
            // here instead of recursing forever.
            if (!visited.Add(id)) return;
            result.Add((id, depth));
            if (!childMap.TryGetValue(id, out var children)) return;
            foreach (var c in children) DfsInto(c.Id, depth + 1);
        }

        foreach (var r in rootsBuf) DfsInto(r.Id, 0);

        // Nodes caught in a cycle (A under B, B under A) have real parents, so they are never
        // roots and are not reached above; each is started at depth 0 in input order, and its
        // cycle partners follow beneath it.
        for (var i = 0; i < nodes.Count; i++)
        {
            var id = nodes[i].Id;
            if (!visited.Contains(id)) DfsInto(id, 0);
        }

        return result;
    }
}
