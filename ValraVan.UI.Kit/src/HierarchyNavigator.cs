/*
 * Turns a flat list of editor tree nodes into a clickable, indented tree with a fixed "(root)" row
 * on top. OnParametersSet rebuilds the nested structure through HierarchyTreeBuilder each time
 * parameters arrive. Expansion state lives in a set of node ids that is kept across those
 * rebuilds. BuildRenderTree draws the root row and hands each top-level item to RenderItem, which
 * recurses into expanded children one indentation level deeper. Clicks are reported through
 * OnSelect (a node id, or null for the root) and OnNodeAction (a node id plus an action key).
 * Highlighting follows SelectedId and each node's Selected flag.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Kit;

/// <summary>
/// Renders an <see cref="EditorTreeNode"/> tree (from <c>IHierarchyEditorService.LoadAsync()</c>)
/// as a selectable navigation tree with a root entry and expandable children.
/// </summary>
public class HierarchyNavigator : ComponentBase
{
    /// <summary>
    /// Tree nodes from <c>IHierarchyEditorService.LoadAsync()</c>. Parent/child relations
    /// are reconstructed from the flat list via <see cref="HierarchyTreeBuilder"/>.
    /// </summary>
    [Parameter] public IReadOnlyList<EditorTreeNode> Nodes { get; set; } = System.Array.Empty<EditorTreeNode>();

    /// <summary>Id of the currently selected node (highlighted). Independent of <c>EditorTreeNode.Selected</c>; either one triggers highlight.</summary>
    [Parameter] public string? SelectedId { get; set; }

    /// <summary>Fired when a selectable node is clicked. Receives the node's <c>Id</c>.</summary>
    [Parameter] public EventCallback<string> OnSelect { get; set; }

    /// <summary>
    /// Fired when an action button on a node is clicked (stops propagation, so does not also
    /// trigger <c>OnSelect</c>). Args: <c>(NodeId, ActionKey)</c>. Caller maps the key.
    /// </summary>
    [Parameter] public EventCallback<(string NodeId, string ActionKey)> OnNodeAction { get; set; }

    /// <summary>
    /// The nested form of Nodes, replaced as a whole on each parameter set.
    /// </summary>
    private IReadOnlyList<HierarchyTreeItem> _tree = System.Array.Empty<HierarchyTreeItem>();
    /// <summary>
    /// Ids of expanded nodes. Ids of nodes that disappear stay in the set, so a node that returns
    /// under the same id reopens expanded.
    /// </summary>
    private readonly HashSet<string> _expanded = new(System.StringComparer.Ordinal);

    /// <summary>
    /// These styles are emitted as a literal style element after the tree on every render. Their
    /// class names must match those set in BuildRenderTree and RenderItem.
    /// </summary>
    private const string Styles = @"<style>
    .hier-nav { display: flex; flex-direction: column; gap: 1px; }

    .hier-nav-row {
        display: flex; align-items: center; gap: 6px; width: 100%; text-align: left;
        background: transparent; border: 1px solid transparent; border-radius: 4px;
        padding: 3px 6px; font: inherit; font-size: 11.5px; color: inherit; cursor: pointer;
    }
    .hier-nav-row:hover { background: var(--surface-2); }
    .hier-nav-row.active { border-color: var(--accent); background: var(--surface-2); }
    .hier-nav-row.non-selectable { cursor: default; }
    .hier-nav-row.non-selectable:hover { background: transparent; }

    .hier-nav-caret { width: 10px; flex-shrink: 0; color: var(--text-3); }
    .hier-nav-label { flex: 1; overflow: hidden; text-overflow: ellipsis; white-space: nowrap; }
    .hier-nav-badges { display: flex; gap: 3px; flex-shrink: 0; }
    .hier-nav-badge {
        font-size: 9.5px; padding: 1px 4px; border-radius: 3px;
        background: var(--surface-active); color: var(--text-2);
    }

    .hier-nav-actions { display: flex; gap: 2px; padding: 1px 6px 1px 22px; flex-wrap: wrap; }
    .hier-nav-action {
        font: inherit; font-size: 10px; padding: 1px 5px; border-radius: 3px; cursor: pointer;
        background: var(--surface-2); border: 1px solid var(--border); color: var(--text-2);
    }
    .hier-nav-action:hover { background: var(--surface-active); }
    .hier-nav-action.danger { color: var(--danger); border-color: var(--danger); }
    .hier-nav-action.danger:hover { background: var(--danger-soft); }
</style>";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hier-nav");

        // ---- Root row ----
        builder.OpenElement(2, "button");
        builder.AddAttribute(3, "type", "button");
        // The root counts as selected whenever SelectedId is null.
        builder.AddAttribute(4, "class", "hier-nav-row " + (SelectedId is null ? "active" : ""));
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectRoot));
        builder.AddMarkupContent(6, "<span class=\"hier-nav-caret\"></span>\r\n        ");
        builder.AddMarkupContent(7, "<span class=\"hier-nav-label\">(root)</span>");
        builder.CloseElement();

        foreach (var item in _tree)
            builder.AddContent(8, RenderItem(item, 0));

        builder.CloseElement();
        builder.AddMarkupContent(9, "\r\n\r\n");
        builder.AddMarkupContent(10, Styles);
    }

    protected override void OnParametersSet()
    {
        // The tree is rebuilt on every parameter set, even when the Nodes reference is unchanged,
        // so it always follows the latest list.
        _tree = HierarchyTreeBuilder.Build(Nodes);
    }

    /// <summary>
    /// Passes null, the same value that makes the root row render as active.
    /// </summary>
    private Task SelectRoot() => OnSelect.InvokeAsync(null);

    private Task SelectNode(EditorTreeNode node) => node.Selectable ? OnSelect.InvokeAsync(node.Id) : Task.CompletedTask;

    private void ToggleExpand(string id)
    {
        // HashSet.Add returns false when the id is already present, so one call flips the state:
        // collapsed ids are added and expanded ones removed.
        if (!_expanded.Add(id)) _expanded.Remove(id);
    }

    private RenderFragment RenderItem(HierarchyTreeItem item, int depth) => builder =>
    {
        var node = item.Node;
        var hasChildren = item.Children.Count > 0;
        var expanded = _expanded.Contains(node.Id);
        // A node is highlighted if it matches SelectedId or if its own Selected flag is set, so
        // two rows can be active at once.
        var isSelected = string.Equals(node.Id, SelectedId, System.StringComparison.Ordinal) || node.Selected;
        // The indent is 16px per level plus a 6px base: depth 0 gives 6px and depth 2 gives 38px.
        var indent = depth * 16 + 6;

        // ---- Row ----
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "hier-nav-row" + (isSelected ? " active" : "") + (!node.Selectable ? " non-selectable" : ""));
        builder.AddAttribute(3, "style", $"padding-left:{indent}px");
        // A selectable row selects on click, a non-selectable row with children toggles instead,
        // and a non-selectable leaf gets no handler. Both branches use sequence 4 because only one
        // of them runs.
        if (node.Selectable)
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => SelectNode(node)));
        else if (hasChildren)
            builder.AddAttribute(4, "onclick", EventCallback.Factory.Create(this, () => ToggleExpand(node.Id)));

        // Caret (expand toggle) — separate handler so it doesn't swallow the row's own onclick.
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "hier-nav-caret");
        // The caret gets its own toggle handler only when the row click is used for selection. The
        // click still bubbles up to the row button, so it also selects the node.
        if (hasChildren && node.Selectable)
        {
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, e => { ToggleExpand(node.Id); StateHasChanged(); }));
            builder.AddAttribute(8, "style", "cursor:pointer;pointer-events:auto");
        }
        // ▾ marks an expanded node and ▸ a collapsed one. Leaves keep an empty fixed-width caret
        // span so their labels stay aligned.
        if (hasChildren) builder.AddContent(9, expanded ? "▾" : "▸");
        builder.CloseElement();

        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "hier-nav-label");
        builder.AddContent(12, node.Label);
        builder.CloseElement();

        if (node.Badges.Count > 0)
        {
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "hier-nav-badges");
            foreach (var badge in node.Badges)
            {
                builder.OpenElement(15, "span");
                builder.AddAttribute(16, "class", "hier-nav-badge");
                builder.AddContent(17, badge);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.CloseElement(); // row button

        // ---- Action buttons (small, below the row) ----
        if (node.Actions.Count > 0 && OnNodeAction.HasDelegate)
        {
            builder.OpenElement(18, "span");
            builder.AddAttribute(19, "class", "hier-nav-actions");
            foreach (var action in node.Actions)
            {
                builder.OpenElement(20, "button");
                // Buttons are keyed by action key, so keys must be distinct within one node;
                // Blazor rejects duplicate sibling keys.
                builder.SetKey(action.Key);
                builder.AddAttribute(21, "type", "button");
                builder.AddAttribute(22, "class", "hier-nav-action" + (action.Destructive ? " danger" : ""));
                var capturedAction = action;
                builder.AddAttribute(23, "onclick", EventCallback.Factory.Create(this, () => OnNodeAction.InvokeAsync((node.Id, capturedAction.Key))));
                builder.AddEventStopPropagationAttribute(24, "onclick", true);
                builder.AddContent(25, action.Label);
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // ---- Children ----
        if (hasChildren && expanded)
        {
            builder.OpenElement(26, "div");
            foreach (var child in item.Children)
                builder.AddContent(27, RenderItem(child, depth + 1));
            builder.CloseElement();
        }
    };
}
