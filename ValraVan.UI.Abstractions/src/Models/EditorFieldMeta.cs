namespace ValraVan.UI.Abstractions.Models;

/// <summary>Constraints a definition places on a field (e.g. minimum 1 / maximum 1). Stashed
/// only; nothing enforces them at draft time.</summary>
public sealed record EditorConstraints
{
    /// <summary>Least number of values (or least value) allowed, when declared.</summary>
    public int? Minimum { get; init; }

    /// <summary>Largest number of values (or largest value) allowed, when declared.</summary>
    public int? Maximum { get; init; }
}

/// <summary>Where a field's draft value comes from, as the editor shows it.</summary>
public sealed record EditorProvenance
{
    /// <summary>Origin of the value, e.g. "editor" (authored) or "derived" (fed from another source).</summary>
    public string? Origin { get; init; }

    /// <summary>Human-readable name of the source a derived value comes from.</summary>
    public string? SourceLabel { get; init; }

    /// <summary>True when the value can be reset (its coverage dropped) back to the source.</summary>
    public bool Resettable { get; init; }
}

/// <summary>A variant dimension rendered as a switch: its values and the one being edited.</summary>
public sealed record EditorVariantDim
{
    /// <summary>Key of the active value; edits are tagged with it.</summary>
    public required string Current { get; init; }

    /// <summary>Selectable values, in display order.</summary>
    public IReadOnlyList<EditorVariantValue> Values { get; init; } = [];
}

/// <summary>One value of an <see cref="EditorVariantDim"/>.</summary>
public sealed record EditorVariantValue
{
    /// <summary>Value key, handed back to the host when picked.</summary>
    public required string Key { get; init; }

    /// <summary>Display label.</summary>
    public required string Label { get; init; }

    /// <summary>Optional state chip shown beside the label (e.g. "draft").</summary>
    public string? State { get; init; }
}
