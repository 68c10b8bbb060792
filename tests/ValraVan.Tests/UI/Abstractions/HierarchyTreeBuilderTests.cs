/*
 * Checks that HierarchyTreeBuilder nests flat nodes by ParentId and still places every node
 * exactly once when a parent is missing or two nodes form a cycle.
 */
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.Tests.UI.Abstractions;

public class HierarchyTreeBuilderTests
{
    private static EditorTreeNode N(string id, string? parent) => new() { Id = id, ParentId = parent, Label = id };

    /// <summary>
    /// Renders the tree as id(children), so one string compares the whole shape.
    /// </summary>
    private static string Shape(IEnumerable<HierarchyTreeItem> items) =>
        string.Join(",", items.Select(i => i.Children.Count == 0 ? i.Node.Id : $"{i.Node.Id}({Shape(i.Children)})"));

    [Fact]
    public void Nests_children_and_keeps_every_node_of_a_malformed_tree_once()
    {
        var tree = HierarchyTreeBuilder.Build(
        [
            N("root", null),
            N("a", "root"),
            N("a1", "a"),
            N("lost", "missing"), // unknown parent: becomes a root
            N("x", "y"),          // x and y only point at each other
            N("y", "x"),
            N("b", "root"),
        ]);

        // In the expected shape, x becomes a root and y its child.
        Assert.Equal("root(a(a1),b),lost,x(y)", Shape(tree));
    }
}
