using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>One single-valued field in a variant editor's draft. Draft state is
/// what the operator is drafting into; *Committed/*Override concepts live in
/// EntityDetail, not here.</summary>
public sealed record EditorField
{
    /// <summary>Attribute code (key). The blueprint's VariantAttributeDefinitions
    /// list is the master: widget-less defs are not represented as fields at
    /// all (their draft lives in the section's extras map — see
    /// EditorSection.Extras); widget-declared defs become fields whose
    /// EditorKind resolves which component renders them.</summary>
    public required string Code { get; init; }

    /// <summary>User-visible label (localized, with separator/discriminator markers).</summary>
    public required string Label { get; init; }

    /// <summary>Which Editors/ component the blueprint's ClientWidget maps to:
    /// DimensionPicker | OptionCheckList | SingleOptionPicker (template
    /// BlueprintDescriptorConstants.ComponentCatalog). Always set — fields
    /// only exist for widget-declared defs.</summary>
    public required string EditorKind { get; init; }

    /// <summary>Display group in the picker lists (template
    /// VariantManifestAssembler.MapToItem GroupKey) — e.g. "Basic Information".</summary>
    public string? GroupKey { get; init; }

    /// <summary>Unit code when the def's ValueKind is a quantity with
    /// DefaultUnitCode (template VariantManifestAssembler.MapToItem).</summary>
    public string? Unit { get; init; }

    /// <summary>Draft value for scalar fields. Raw JSON element, NOT narrowed to
    /// string — a decimal/number def must display and round-trip as the
    /// operator typed it. Null ⇔ absent (distinct from empty).</summary>
    public JsonElement? Value { get; init; }

    /// <summary>Draft multi-selection for multi-valued fields. Ordered by Ordinal;
    /// duplicates allowed (a variant can carry two values for the same
    /// attribute, e.g. two transitions).</summary>
    public IReadOnlyList<EditorValueEntry>? Values { get; init; }

    /// <summary>Allowed options for option-based fields. Items mirror template
    /// VariantManifestAssembler.MapToItem's Options: for swatches Label = PreferredLabel
    /// and Value = Id (the value id), plus Swatch (the parsed color for the
    /// chip); for referenced attributes Value = the referenced value string,
    /// LookupOp set instead.</summary>
    public IReadOnlyList<EditorOption>? Options { get; init; }

    /// <summary>Lookup collection id when this def is
    /// ValueReference — the picker ops per template: attribute-options,
    /// curves.list-meta, product-variants.list-for-product
    /// (VariantManifestAssembler.MapToItem). Null otherwise.</summary>
    public string? LookupOp { get; init; }

    /// <summary>Lookup-op parameters captured from the definition's
    /// validationRules (e.g. "collectionId"). Empty/null when none.</summary>
    public IReadOnlyDictionary<string, string>? LookupParams { get; init; }

    /// <summary>Multi-valued field (def ValueCardinality is not ExactlyOne —
    /// e.g. multi-colour in practice). True ⇒ writes go to the Values list, not Value.</summary>
    public bool Multi { get; init; }

    /// <summary>MutationModel Mutable/Contextual — editable on the axis the
    /// editor serves (Contextual on zoom). Immutable/Derived render read-only.</summary>
    public bool Editable { get; init; }

    /// <summary>IsRequired prop.</summary>
    public bool Required { get; init; }

    /// <summary>Authoring-time decision from the def's MutationModel:
    /// Mutable/Contextual ⇒ true (operator-authored, gets a source picker);
    /// Immutable/Derived ⇒ false (informational/required, fed by defaults).
    /// Editors branch on this, never on per-attribute booleans.</summary>
    public bool IsTranslatable { get; init; }

    /// <summary>Merged display order (ManifestDisplaySequence else
    /// CatalogSequence, 100-per-def template design).</summary>
    public int Sort { get; init; }

    /// <summary>Grid column span to draw when rendering. This only helps the
    /// admin page avoid a long vertical stack; it does not imply source/XLSX
    /// column semantics.</summary>
    public int ColumnSpan { get; init; } = 1;

    /// <summary>Tooltip/help text from the blueprint (per-attribute fill metadata).</summary>
    public string? HelpText { get; init; }

    /// <summary>Constraints from the def (KeyValueRule ConstraintRules —
    /// orientation set, minimum 1 / maximum 1), stashed wherever they exist.
    /// No draft-time enforcement here beyond stashing.</summary>
    public EditorConstraints? Constraints { get; init; }

    /// <summary>Provenance of the draft value: authored (Provenance="editor")
    /// or feed-sourced (Provenance="inherited", Committed=false) — the
    /// display shows value + source + committed-vs-draft; the entity-centric
    /// editors populate these at the FIELD level rather than only per-kind.</summary>
    public EditorProvenance? Provenance { get; init; }

    /// <summary>Render-dimension role: X/Y form the dimension-lattice plane,
    /// Z feeds each Y's contents, S re-prices scaled cost lines. Null for kinds whose
    /// blueprint declares no render role (swatches, etc.).</summary>
    public EditorVariantDim? VariantDim { get; init; }

    /// <summary>The chosen definition value id (productValueId on the wire).
    /// Distinct from Values[*].ValueRefId for Mutable options.
    /// Null when no value is chosen.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("productValueId")]
    public string? ValueRefId { get; init; }

    /// <summary>Mutable | Immutable. Immutable fields render non-editable;
    /// domain choice removal and material code edits are blocked.</summary>
    public string? State { get; init; }

    /// <summary>True when the field's option labels (and values) should be rendered
    /// as password inputs (blueprint Sensitive=true in widget props or custom handler).
    /// Used for ConsumerCode — the PROD: code identifies an internal consumer
    /// whose label should not be echoed in the admin UI.
    /// </summary>
    public bool Sensitive { get; init; }

    /// <summary>Display value + original key for ValueReference fields.
    /// Present only for ValueReference attribute kinds (not Swatch, not
    /// plain string). Null for non-reference fields.
    /// Minted by the render-model assembler (FormatAttributeValue mapping):
    /// looks up the blueprint's OptionCatalogReference.ValueCandidates for the
    /// current product value id and surfaces the human-readable preferred label
    /// in <see cref="EditorReferenceValue.Value"/> while
    /// <see cref="EditorReferenceValue.FromKey"/> carries the original catalog key for round-trip
    /// fidelity.</summary>
    public EditorReferenceValue? ReferenceValue { get; init; }
}

/// <summary>
/// Display value + original key for ValueReference fields.
///
/// <see cref="Value"/> carries the preferred/product-value
/// label (the human-readable name, sourced from OptionCatalogReference.ValueCandidates);
/// <see cref="FromKey"/> retains the original keyMap key for round-trip fidelity.
/// Minted by the render-model assembler (FormatAttributeValue mapping).
/// </summary>
public sealed record EditorReferenceValue
{
    /// <summary>
    /// Required, so System.Text.Json throws when deserializing a reference value whose JSON lacks
    /// "Value", instead of producing a null display label.
    /// </summary>
    public required string Value { get; init; }
    /// <summary>
    /// Optional catalog key kept only for round-trip. Record equality compares both Value and
    /// FromKey, so two instances with the same label but different keys are not equal.
    /// </summary>
    public string? FromKey { get; init; }
}

/// <summary>One multi-valued draft entry (template productValueId-under-productAttributeSet
/// discipline), keyed by the option's value id. Ordinal preserves insertion order on
/// readback; duplicates allowed.</summary>
public sealed record EditorValueEntry
{
    /// <summary>
    /// Written to and read from JSON as "productValueId", the same wire name EditorField.ValueRefId
    /// uses. Being required, an entry whose JSON lacks it fails to deserialize.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("productValueId")]
    public required string ValueRefId { get; init; }

    /// <summary>
    /// The typed value slots below are all nullable. A slot the entry does not use stays absent
    /// rather than defaulting to 0, false or DateTime.MinValue. Nothing in this record limits an
    /// entry to one filled slot.
    /// </summary>
    public string? ValueText { get; init; }

    /// <summary>
    /// decimal keeps the typed digits exactly, so 0.1 stays 0.1 rather than becoming a binary
    /// approximation.
    /// </summary>
    public decimal? ValueDecimal { get; init; }

    /// <summary>
    /// 64-bit, so whole numbers beyond int.MaxValue (2,147,483,647) still fit.
    /// </summary>
    public long? ValueInt { get; init; }

    public bool? ValueBool { get; init; }

    /// <summary>
    /// System.Text.Json writes this as ISO 8601. The Kind shows only through the suffix: a Utc
    /// value gets "Z", and an Unspecified one gets no offset at all.
    /// </summary>
    public DateTime? ValueDate { get; init; }

    public string? ValueOptionId { get; init; }

    /// <summary>
    /// The unit travels with each entry, separately from EditorField.Unit.
    /// </summary>
    public string? ValueUnitCode { get; init; }

    /// <summary>
    /// Defaults to 0 when omitted, so entries without an Ordinal all sort together. Nothing here
    /// keeps ordinals distinct. Two duplicate entries with equal fields and the same Ordinal
    /// compare equal as records.
    /// </summary>
    public int Ordinal { get; init; }
}

/// <summary>One option in a multi-selection editor.
/// Item shape per template VariantManifestAssembler.MapToItem mapping:
/// Swatch options (DimensionPicker, OptionCheckList): Value = definition value Id
/// (the swatch's product value id), Label = PreferredLabel, Swatch = the parsed
/// color string for the chip. Referenced options (Lookup*/formula editors): Value = the referenced target's value string
/// (a safe-SET key stored as the cell's productValueIds), Label = PreferredLabel, LookupOp = the target picker op.</summary>
public sealed record EditorOption
{
    /// <summary>
    /// Required key of the option. A selection stores this value, not Label: the definition value
    /// id for swatches, or the referenced value string for lookups.
    /// </summary>
    public required string Value { get; init; }
    /// <summary>
    /// Display text only; optional, and not used as the key.
    /// </summary>
    public string? Label { get; init; }
    /// <summary>
    /// Null for options that are not swatches.
    /// </summary>
    public string? Swatch { get; init; }

    /// <summary>Formula Id this option belongs to in a FormulaMultiSelect picker (dim 3 scopes options per parent formula).</summary>
    public string? Parent { get; init; }

    /// <summary>Constant-cost meta for TierSelectList options (dim 2 per-width cost component, fed from the template's
    /// EditableConstantCostLines): WN_FramePartCost for Fire Cutter, WN_FramePolyamideStripCost for High-Performance.</summary>
    public string? Secondary { get; init; }
}
