using System.Text.Json;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>Live, mutable edit state over an immutable <see cref="EditorDescriptor"/>. Builds the
/// minimal <see cref="EditChange"/> push set by diffing current values against the per-field
/// baseline, and snapshots full form values for autosave.</summary>
public sealed class StructuredEditorModel
{
    private sealed class FieldState
    {
        /// <summary>Baseline value from the descriptor (single-value fields); null for new empty fields.</summary>
        public required JsonElement? BaselineSingle { get; init; }

        /// <summary>Baseline value list from the descriptor (multi fields); empty for new empty fields.</summary>
        public required IReadOnlyList<JsonElement> BaselineMulti { get; init; }

        /// <summary>Current value (single-value fields); null when the field is empty.</summary>
        public JsonElement? CurrentSingle { get; set; }

        /// <summary>Current value list (multi fields); empty when the field is empty.</summary>
        public IReadOnlyList<JsonElement> CurrentMulti { get; set; } = [];

        public required bool Editable { get; init; }
        public required bool Multi { get; init; }
        public required bool Resettable { get; init; }
        public bool IsReset { get; set; }
    }

    private readonly Dictionary<string, FieldState> _fields;
    private readonly string _scopeId;
    private readonly string _variantKey;

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so this shared static stays valid without
    /// keeping the document alive.
    /// </summary>
    private static readonly JsonElement NullElement =
        JsonDocument.Parse("null").RootElement.Clone();

    private StructuredEditorModel(
        string entityId,
        string baseVersion,
        string scopeId,
        string variantKey,
        Dictionary<string, FieldState> fields)
    {
        EntityId = entityId;
        BaseVersion = baseVersion;
        _scopeId = scopeId;
        _variantKey = variantKey;
        _fields = fields;
    }

    /// <summary>Identifier of the entity being edited.</summary>
    public string EntityId { get; }

    /// <summary>Opaque server version stamp to send with the next push. Not an entity-content hash.</summary>
    public string BaseVersion { get; }

    /// <summary>The active variant key. Exposed so the host can echo variant changes.</summary>
    public string VariantKey => _variantKey;

    /// <summary>Builds a fresh model from <paramref name="descriptor"/>: current values start at the
    /// descriptor baseline, <see cref="BaseVersion"/> is its version. Multi-value baselines preserve the
    /// descriptor's value-set ordinal order. An absent descriptor variant dim defaults to key <c>"default"</c>.</summary>
    public static StructuredEditorModel Seed(EditorDescriptor descriptor)
    {
        var fields = new Dictionary<string, FieldState>(StringComparer.Ordinal);
        foreach (var field in descriptor.Fields)
        {
            // Multi baselines preserve the descriptor's value-set ordinal order.
            IReadOnlyList<JsonElement> multiBaseline = [];
            // A multi field with null Values starts with an empty baseline, so a Reset on it sends
            // nothing.
            if (field.Multi && field.Values is not null)
            {
                multiBaseline = field.Values
                    .OrderBy(v => v.Ordinal)
                    .Select(v =>
                    {
                        // The option id wins over the text, and both null gives an empty string.
                        // Encoding and parsing turns the result into a JSON string element, the
                        // same shape callers pass to SetMulti.
                        string idOrText = v.ValueOptionId ?? v.ValueText ?? string.Empty;
                        return JsonDocument.Parse(
                            $$"""
                            "{{JsonEncodedText.Encode(idOrText)}}"
                            """
                        ).RootElement.Clone();
                    }).ToList();
            }

            var fieldState = new FieldState
            {
                Editable = field.Editable,
                Multi = field.Multi,
                Resettable = field.Provenance?.Resettable ?? false,
                BaselineSingle = field.Multi ? null : field.Value?.Clone(),
                BaselineMulti = multiBaseline,
            };
            fieldState.CurrentSingle = field.Multi ? null : field.Value?.Clone();
            fieldState.CurrentMulti = [.. multiBaseline];
            fieldState.IsReset = false;
            // If two fields share a code, the later one overwrites the earlier.
            fields[field.Code] = fieldState;
        }
        // With no variant dim, every change is tagged "default".
        var variantKey = descriptor.VariantDim?.Current ?? "default";
        return new StructuredEditorModel(descriptor.EntityId, descriptor.BaseVersion,
            descriptor.ScopeId, variantKey, fields);
    }

    /// <summary>Sets a single-value field's current value. No-op on unknown, read-only, or multi
    /// codes. Clears any <c>IsReset</c> mark.</summary>
    public void Set(string code, JsonElement? value)
    {
        // Passing null empties the field. Against a non-null baseline, Diff then sends op "set"
        // with a null Value, not "clear".
        if (!_fields.TryGetValue(code, out var state) || !state.Editable || state.Multi)
            return;
        // Clone so the stored value does not depend on the lifetime of the caller's JsonDocument.
        state.CurrentSingle = value?.Clone();
        state.IsReset = false;
    }

    /// <summary>Sets a multi-value field's current value list. No-op on unknown,
    /// read-only, or non-multi codes. Clears any <c>IsReset</c> mark.</summary>
    public void SetMulti(string code, IReadOnlyList<JsonElement> values)
    {
        if (!_fields.TryGetValue(code, out var state) || !state.Editable || !state.Multi)
            return;
        state.CurrentMulti = [.. values.Select(v => v.Clone())];
        state.IsReset = false;
    }

    /// <summary>Marks a field as reset (drop coverage). No-op on unknown, read-only, or non-resettable fields.</summary>
    public void Reset(string code)
    {
        // Only the mark changes; current values stay, and FullFormValues keeps reporting them
        // while the field is reset.
        if (!_fields.TryGetValue(code, out var state) || !state.Editable || !state.Resettable)
            return;
        state.IsReset = true;
    }

    /// <summary>Minimal push set: per changed field an <see cref="EditChange"/> with op "set"/"clear",
    /// carrying this model's variant key. Unchanged fields produce nothing.</summary>
    public IReadOnlyList<EditChange> Diff()
    {
        var changes = new List<EditChange>();
        foreach (var (code, state) in _fields)
        {
            // A reset mark outranks any current value. Only Set and SetMulti clear it, so a later
            // edit turns the reset back into a normal diff.
            if (state.IsReset)
            {
                // A reset is a clear — but only when the field had a baseline to drop. Resetting a field
                // that never had a value (null or empty list) sends nothing and does not
                // false-dirty the model.
                var hadBaseline = state.Multi
                    ? state.BaselineMulti.Count > 0
                    : state.BaselineSingle is not null;
                if (hadBaseline)
                    changes.Add(new EditChange { ScopeId = _scopeId, Code = code, Op = "clear", VariantKey = _variantKey });
            }
            else if (state.Multi)
            {
                if (!MultiEquals(state.BaselineMulti, state.CurrentMulti))
                    changes.Add(new EditChange
                    {
                        ScopeId = _scopeId,
                        Code = code,
                        Op = "set",
                        Values = [.. state.CurrentMulti],
                        VariantKey = _variantKey,
                    });
            }
            else
            {
                if (!SingleEquals(state.BaselineSingle, state.CurrentSingle))
                    changes.Add(new EditChange { ScopeId = _scopeId, Code = code, Op = "set", Value = state.CurrentSingle, VariantKey = _variantKey });
            }
        }
        return changes;
    }

    /// <summary>All editable fields' current values, keyed by code. Single-value fields map to their
    /// value element (empty fields map to JSON null); multi fields map to a
    /// <see cref="IReadOnlyList{T}"/> of value elements. Used for autosave snapshots.</summary>
    public IReadOnlyDictionary<string, object> FullFormValues()
    {
        var result = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var (code, state) in _fields)
        {
            // Read-only fields are left out of the snapshot entirely.
            if (state.Editable)
            {
                if (state.Multi)
                    result[code] = state.CurrentMulti.ToList();
                else
                    result[code] = state.CurrentSingle is { } v ? v : (object)NullElement;
            }
        }
        return result;
    }

    private static bool SingleEquals(JsonElement? a, JsonElement? b)
    {
        if (a is null && b is null) return true;
        if (a is null || b is null) return false;
        // Equality is by ToString text, not by parsed JSON value, so raw number text such as 1.0
        // against 1 counts as a change and yields a "set".
        return a.Value.ToString() == b.Value.ToString();
    }

    private static bool MultiEquals(IReadOnlyList<JsonElement> a, IReadOnlyList<JsonElement> b)
    {
        // ToString per element for comparison (string values keep their JSON quotes)
        if (a.Count != b.Count) return false;
        // Both sides are sorted, so order is ignored but duplicates count: [b, a] equals [a, b],
        // while [a, a] differs from [a, b].
        var sa = a.Select(e => e.ToString()).OrderBy(s => s, StringComparer.Ordinal).ToList();
        var sb = b.Select(e => e.ToString()).OrderBy(s => s, StringComparer.Ordinal).ToList();
        for (var i = 0; i < sa.Count; i++)
            if (sa[i] != sb[i]) return false;
        return true;
    }
}
