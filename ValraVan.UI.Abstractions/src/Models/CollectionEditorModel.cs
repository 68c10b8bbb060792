using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// State for an operator's edit session against one entity's reference collection: a seeded
/// baseline per row, per-cell changes on top of it, staged row operations, and sensitive cells
/// the operator has revealed. <see cref="EntityId"/> and <see cref="Collection"/> come from the
/// descriptor — the model never invents them.
/// </summary>
public sealed class CollectionEditorModel
{
    /// <summary>
    /// A freshly created row's id only needs to be distinct from every real row id within one
    /// save — a real `row_id` is a server-assigned UUID, so it cannot collide.
    /// </summary>
    private static string NextAddId(int seq) => $"__new{seq}";

    /// <summary>Whether a row id belongs to a freshly created (not yet server-assigned) row.</summary>
    public static bool IsUnsavedRowId(string rowId) => rowId.StartsWith("__new", StringComparison.Ordinal);

    public string EntityId { get; private set; } = "";
    public string Collection { get; private set; } = "";

    private readonly Dictionary<string, RowState> _rows = new(StringComparer.Ordinal);
    private readonly List<RowState> _added = [];
    private readonly HashSet<string> _sensitiveColumns = new(StringComparer.Ordinal);
    private int _addSeq;

    public void Seed(CollectionDescriptor descriptor)
    {
        // Seed discards every staged add, staged op and unsaved edit. It does not merge with the
        // previous session.
        _rows.Clear();
        _added.Clear();
        _sensitiveColumns.Clear();
        _addSeq = 0;
        EntityId = descriptor.EntityId;
        Collection = descriptor.Collection;
        // When the descriptor has no EndField, this is null, and every end op is sent with no
        // cells.
        _endField = descriptor.EndField;

        foreach (var column in descriptor.Columns.Where(c => c.Sensitive))
        {
            _sensitiveColumns.Add(column.Code);
        }

        // Baseline and current are separate copies of the seeded cells, so an edit to the current
        // values never touches the baseline the diff compares against. `State` is taken from the
        // descriptor, so a re-`Seed` of a descriptor that already carries a revealed or
        // unavailable row restores it rather than collapsing it back to `normal`.
        foreach (var row in descriptor.Rows)
        {
            // A duplicate RowId in the descriptor overwrites the earlier entry, so the last one
            // wins.
            _rows[row.RowId] = new RowState
            {
                RowId = row.RowId,
                BaseVersion = row.BaseVersion,
                Baseline = new Dictionary<string, JsonElement?>(row.Cells, StringComparer.Ordinal),
                Current = new Dictionary<string, JsonElement?>(row.Cells, StringComparer.Ordinal),
                State = row.State,
                Editable = row.Editable,
            };
        }
    }

    /// <summary>
    /// Whether the editor has anything worth confirming to discard: a staged new row, a staged
    /// row operation, or a cell changed from its baseline.
    /// </summary>
    public bool IsDirty =>
        _added.Count > 0 ||
        _rows.Values.Any(r => r.StagedRowOp is not null) ||
        _rows.Values.Any(r => ChangedCells(r).Count > 0);

    /// <summary>Sets one cell's candidate value; a no-op on a row the editor doesn't know, or a row
    /// the descriptor marks as not editable.</summary>
    public void SetCell(string rowId, string column, JsonElement? value)
    {
        var row = Find(rowId);
        // Rows from StageAdd are always editable. Only descriptor rows can be locked.
        if (row is null || !row.Editable)
        {
            return;
        }
        // Writing the baseline value back cancels the change, because dirtiness is computed by
        // comparison rather than tracked.
        row.Current[column] = value;
    }

    /// <summary>The cell's effective value — the baseline's, until something changes it.</summary>
    public JsonElement? GetCell(string rowId, string column) =>
        Find(rowId)?.Current.TryGetValue(column, out var value) == true ? value : null;

    /// <summary>Whether a cell's value is withheld: the row's state is `"masked"` or
    /// `"unavailable"` and the column is sensitive. A row with an unknown id is treated as
    /// not-withheld, matching `GetCell`'s own unknown-row answer.</summary>
    public bool IsCellWithheld(string rowId, string column)
    {
        var row = Find(rowId);
        // The pattern binds as State is ("masked" or "unavailable"), so both conditions still need
        // a known row and a sensitive column. A revealed row's sensitive cells are never withheld.
        return row is not null && row.State is "masked" or "unavailable" && _sensitiveColumns.Contains(column);
    }

    /// <summary>A row's descriptor `state`, or `normal` for a row the editor doesn't know — for the
    /// grid's row-level display branching.</summary>
    public string RowStateOf(string rowId) => Find(rowId)?.State ?? "normal";

    /// <summary>Stages one new, not-yet-baselined row; returns its editor-assigned id.</summary>
    public string StageAdd()
    {
        // The post-increment makes the first id __new0. Ids are never reused until Seed resets the
        // counter, even after a staged add is removed.
        var id = NextAddId(_addSeq++);
        _added.Add(
            new RowState
            {
                RowId = id,
                BaseVersion = "",
                Baseline = new Dictionary<string, JsonElement?>(StringComparer.Ordinal),
                Current = new Dictionary<string, JsonElement?>(StringComparer.Ordinal),
                State = "normal",
                Editable = true,
            });
        return id;
    }

    /// <summary>
    /// Stages a row operation on an existing row for the next save, or unstages a pending new-row
    /// add.
    /// </summary>
    /// <remarks>
    /// Re-staging an already-staged row just overwrites `StagedRowOp` rather than unstaging
    /// first -- switching `end` to `delete` is a single assignment, not an unstage-then-restage pair.
    /// </remarks>
    public void StageRowOp(string rowId, string op)
    {
        if (IsUnsavedRowId(rowId))
        {
            // Unsaved rows exist only in _added, so unstaging one just drops it along with its
            // cells. The op value is ignored, and nothing is sent for that row.
            _added.RemoveAll(r => r.RowId == rowId);
            return;
        }
        if (_rows.TryGetValue(rowId, out var row))
        {
            row.StagedRowOp = op;
        }
    }

    public void UnstageRowOp(string rowId)
    {
        // An unsaved id has no entry in _rows, so this is a no-op for it. An added row is removed
        // through StageRowOp instead.
        if (_rows.TryGetValue(rowId, out var row))
        {
            row.StagedRowOp = null;
        }
    }

    /// <summary>Whether a row is currently staged for the given operation (<c>"delete"</c>/<c>"end"</c>).</summary>
    public bool IsStagedFor(string rowId, string op) =>
        _rows.TryGetValue(rowId, out var row) && row.StagedRowOp == op;

    /// <summary>Folds a persisted reveal's cells into the row's local model: each revealed value
    /// becomes the baseline, and also the current value unless the row already holds a non-null
    /// current value for that column. The row's `state` becomes `"revealed"` and it stays
    /// editable.</summary>
    public void Reveal(string rowId, IReadOnlyDictionary<string, JsonElement?> cells)
    {
        if (!_rows.TryGetValue(rowId, out var row))
        {
            return;
        }
        foreach (var (column, value) in cells)
        {
            // The revealed value becomes the baseline so that revealing by itself never counts as
            // an edit or makes the model dirty.
            row.Baseline[column] = value;
            // A non-null value the operator already entered wins over the revealed one. Because
            // the baseline takes the revealed value, that entry then shows up as a change in the
            // diff.
            if (!(row.Current.TryGetValue(column, out var current) && !SingleEquals(current, null)))
            {
                row.Current[column] = value;
            }
        }
        row.State = "revealed";
    }

    /// <summary>Forgets everything the operator revealed -- the sensitive cells' values along with
    /// the revealed `state`, which goes back to `"masked"`. Both baseline and current are reset:
    /// clearing only `Current` would leave `IsDirty` true on the strength of a stale baseline
    /// alone.</summary>
    public void ForgetRevealed()
    {
        foreach (var row in _rows.Values.Where(r => r.State == "revealed"))
        {
            foreach (var column in _sensitiveColumns)
            {
                // These are set to null rather than removed, so that GetCell returns null and
                // ChangedCells sees baseline and current as equal.
                row.Baseline[column] = null;
                row.Current[column] = null;
            }
            row.State = "masked";
        }
    }

    /// <summary>
    /// This collection's own end-boundary field, learned at <see cref="Seed"/> time from the
    /// descriptor's <c>EndField</c>.
    /// </summary>
    private string? _endField;

    /// <summary>
    /// The <c>end</c> op's cells: the collection's end-boundary field, and only when the editor
    /// actually changed it from the row's baseline. An <c>end</c> with nothing changed yields no
    /// cells at all.
    /// </summary>
    private Dictionary<string, JsonElement?> EndCells(RowState row)
    {
        var cells = new Dictionary<string, JsonElement?>(StringComparer.Ordinal);
        // The end field is sent only when it differs from the baseline. For example, a baseline of
        // null and a current value of a date sends that date, while an unchanged value sends
        // nothing.
        if (_endField is { } field
            && row.Current.TryGetValue(field, out var value)
            && !SingleEquals(row.Baseline.GetValueOrDefault(field), value))
        {
            cells[field] = value;
        }
        return cells;
    }

    /// <summary>
    /// The row changes the operator has staged, ready for a <c>/mutations</c> envelope's
    /// <c>row_changes</c> — each pending new row that has cells first, then each existing row's
    /// staged row op, or its changed cells as an update when nothing is staged for it.
    /// </summary>
    public IReadOnlyList<CollectionRowChange> Diff()
    {
        var changes = new List<CollectionRowChange>();
        foreach (var added in _added)
        {
            // A new row whose cells are all null, or that has none, yields no add entry. This
            // means StageAdd alone changes nothing in the save, though IsDirty is still true.
            var cells = added.Current.Where(c => c.Value is not null).ToDictionary(c => c.Key, c => c.Value, StringComparer.Ordinal);
            if (cells.Count > 0)
            {
                changes.Add(new CollectionRowChange { Op = "add", Cells = cells });
            }
        }

        foreach (var row in _rows.Values)
        {
            // A staged op replaces any cell update for this row. Only end carries cells, and only
            // the end field. Other edits on the same row are not sent.
            if (row.StagedRowOp is { } op)
            {
                changes.Add(new CollectionRowChange
                {
                    Op = op,
                    RowId = row.RowId,
                    BaseVersion = row.BaseVersion,
                    Cells = op == "end" ? EndCells(row) : new Dictionary<string, JsonElement?>(StringComparer.Ordinal),
                });
            }
            else
            {
                var changed = ChangedCells(row);
                if (changed.Count > 0)
                {
                    changes.Add(new CollectionRowChange { Op = "update", RowId = row.RowId, BaseVersion = row.BaseVersion, Cells = changed });
                }
            }
        }

        return changes;
    }

    private static Dictionary<string, JsonElement?> ChangedCells(RowState row)
    {
        var changed = new Dictionary<string, JsonElement?>(StringComparer.Ordinal);
        foreach (var (column, value) in row.Current)
        {
            // A column missing from the baseline reads as null here, so a null current value on a
            // column the row never had is not reported as a change.
            row.Baseline.TryGetValue(column, out var baseline);
            if (!SingleEquals(baseline, value))
            {
                changed[column] = value;
            }
        }
        return changed;
    }

    /// <summary>
    /// Seeded rows are looked up first. Added rows are found by a linear scan, so GetCell and
    /// SetCell work on staged ids too.
    /// </summary>
    private RowState? Find(string rowId) =>
        _rows.TryGetValue(rowId, out var row) ? row : _added.FirstOrDefault(r => r.RowId == rowId);

    /// <summary>
    /// Compares two cell values by their JSON text; two missing values are equal, one missing
    /// value never equals a present one.
    /// </summary>
    private static bool SingleEquals(JsonElement? a, JsonElement? b)
    {
        if (a is null && b is null)
        {
            return true;
        }
        if (a is null || b is null)
        {
            return false;
        }
        // The comparison is by ToString. For a JSON string this yields its unquoted value, so the
        // string "1" and the number 1 compare equal.
        return a.Value.ToString() == b.Value.ToString();
    }

    private sealed class RowState
    {
        /// <summary>
        /// A freshly created (not yet server-assigned) row is keyed by its editor-assigned
        /// staging id (`"__new0"`, `"__new1"`, …) -- a real descriptor row's `RowId` is always a
        /// server-assigned UUID.
        /// </summary>
        public required string RowId { get; init; }
        /// <summary>
        /// This is empty for rows created by StageAdd. Add entries in Diff carry no BaseVersion or
        /// RowId.
        /// </summary>
        public required string BaseVersion { get; init; }
        public required Dictionary<string, JsonElement?> Baseline { get; init; }
        public required Dictionary<string, JsonElement?> Current { get; init; }
        public required string State { get; set; }
        public bool Editable { get; init; }
        /// <summary>
        /// A row operation staged from the editor UI (<c>"delete"</c>/<c>"end"</c>) —
        /// <c>Diff</c> reads this to build the row's own <c>row_changes</c> entry.
        /// </summary>
        public string? StagedRowOp { get; set; }
    }

    public CollectionEditorModel()
    {
    }
}
