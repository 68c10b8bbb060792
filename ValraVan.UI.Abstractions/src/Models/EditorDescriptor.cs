using System.Text.Json;
using ValraVan.Application.Abstractions;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>Immutable snapshot of one entity's structured-editor state: the tree to select, the group +
/// field layout for the selected node, current values, and the base version for optimistic concurrency.
/// The renderer seeds its <c>StructuredEditorModel</c> from it.</summary>
public sealed record EditorDescriptor
{
    /// <summary>Identifier of the edited entity.</summary>
    public required string EntityId { get; init; }

    /// <summary>Opaque server version stamp for optimistic concurrency.</summary>
    public required string BaseVersion { get; init; }

    /// <summary>Active scope id.</summary>
    public string? ScopeId { get; init; }

    /// <summary>Navigation tree; the renderer selects the node with <see cref="EditorTreeNode.Selected"/>.</summary>
    public required IReadOnlyList<EditorTreeNode> Tree { get; init; }

    /// <summary>Field groups for the selected node, in render order.</summary>
    public required IReadOnlyList<EditorGroup> Groups { get; init; }

    /// <summary>Fields for the selected node, in render order.</summary>
    public required IReadOnlyList<EditorField> Fields { get; init; }

    /// <summary>The variant dimension to render as a switch, or null when the node has no variant dim.</summary>
    public EditorVariantDim? VariantDim { get; init; }
}

/// <summary>A node action, rendered as a per-node button; the descriptor carries the host's
/// caption so neutral renderers carry no action vocabulary.</summary>
public sealed record EditorNodeAction
{
    /// <summary>Action key; the renderer invokes back with it on select.</summary>
    public required string Key { get; init; }

    /// <summary>Host-provided caption for the button.</summary>
    public required string Label { get; init; }

    /// <summary>True for destructive actions such as delete or remove.</summary>
    public bool Destructive { get; init; }
}

/// <summary>One selectable node of an <see cref="EditorDescriptor"/>'s navigation tree.</summary>
public sealed record EditorTreeNode
{
    /// <summary>Unique node id within the tree.</summary>
    public required string Id { get; init; }

    /// <summary>Id of the parent node; <c>null</c> for roots.</summary>
    public string? ParentId { get; init; }

    /// <summary>Display label.</summary>
    public required string Label { get; init; }

    /// <summary>Host-emitted display decorations (e.g. "reset", "partial"), shown as raw strings.</summary>
    public IReadOnlyList<string> Badges { get; init; } = [];

    /// <summary>Host-supplied actions for this node.</summary>
    public IReadOnlyList<EditorNodeAction> Actions { get; init; } = [];

    /// <summary>True if the node can be selected.</summary>
    public bool Selectable { get; init; } = true;

    /// <summary>True for the node whose editor is displayed.</summary>
    public bool Selected { get; init; }
}

/// <summary>A titled field group for the selected node.</summary>
public sealed record EditorGroup
{
    /// <summary>Group key, referenced by <see cref="EditorField.GroupKey"/>.</summary>
    public required string Key { get; init; }

    /// <summary>Display title.</summary>
    public required string Label { get; init; }

    /// <summary>Ascending sort order among groups.</summary>
    public int Sort { get; init; }
}
