using System.Text.Json;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// A first-class EAV collection on an entity (see COLLECTIONS_MODULE_PLAN.md).
/// Columns are the schema (Section 5); Rows are the same presentable rows as
/// list mode; Cells carry the raw typed values. Generic: lessons are one
/// grouping preset, nothing more.
/// </summary>
public sealed record CollectionDescriptor
{
    public required string EntityId { get; init; }
    public required string Collection { get; init; }
    public required string Label { get; init; }
    /// <summary>
    /// Record equality compares Columns and Rows by reference too.
    /// </summary>
    public required IReadOnlyList<EditorField> Columns { get; init; }
    public required IReadOnlyList<CollectionRow> Rows { get; init; }
    public bool CanAdd { get; init; } = true;
    /// <summary>
    /// Defaults to an empty list, not null.
    /// </summary>
    public IReadOnlyList<string> RowOps { get; init; } = [];
    /// <summary>Guided end gate (grouping ux.endField): the field whose true
    /// value enables the row's end control. Absent = no terminal gate.</summary>
    public string? EndField { get; init; }
    /// <summary>Op that reveals a row's metadata (the eye → end_session).</summary>
    public string? RevealOp { get; init; }
    /// <summary>Op that applies field edits (free edit, or submit_edits).</summary>
    public string? ApplyOp { get; init; }
}

/// <summary>One presentable row. Display is the mode-projected text per
/// backing field (list mode = display_summary); Cells are the raw values keyed
/// by the same backing field. Identical-fragment runs join EditConfirm groups
/// — the grouping never lives in the screenplay.</summary>
public sealed record CollectionRow
{
    public required string RowId { get; init; }
    public required string BaseVersion { get; init; }
    /// <summary>
    /// Record equality compares this dictionary by reference, so rows with identical cells differ
    /// unless they share the instance.
    /// </summary>
    public required IReadOnlyDictionary<string, JsonElement?> Cells { get; init; }
    /// <summary>
    /// The default map is ordinal, so keys must match backing field names case-sensitively; a
    /// supplied dictionary brings its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Display { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>normal | active | done.</summary>
    public string State { get; init; } = "normal";
    public bool Editable { get; init; } = true;
}

/// <summary>A one-op row change the client composes and the lifecycle enacts
/// (cog/apply_collection_edit). Cell keys are backing table columns; an
/// absent key or null value means blank.</summary>
public sealed record CollectionRowChange
{
    /// <summary>free_edit | submit_edits | end_session | add_row.</summary>
    public required string Op { get; init; }
    public string? RowId { get; init; }
    public string? BaseVersion { get; init; }
    /// <summary>
    /// Same ordinal, empty, non-null default as CollectionRow.Display.
    /// </summary>
    public IReadOnlyDictionary<string, JsonElement?> Cells { get; init; } =
        new Dictionary<string, JsonElement?>(StringComparer.Ordinal);
}

/// <summary>POST /cog/apply_collection_edit body: the lifecycle resolves the
/// collection descriptor itself (producer.table + the collection's table
/// convention) and enacts the ops as one request.</summary>
public sealed record ApplyCollectionRequest
{
    public required string EntityId { get; init; }
    public required string Collection { get; init; }
    public required IReadOnlyList<CollectionRowChange> Changes { get; init; }
}
