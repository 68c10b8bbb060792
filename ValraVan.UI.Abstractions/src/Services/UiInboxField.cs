namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// One entry in the inbox-filter catalogue: a field an aggregate carries
/// (<see cref="Source"/> + <see cref="Path"/>) with a readable <see cref="Label"/> and
/// the <see cref="Kind"/> of value it holds. Derived from the aggregates currently in
/// view, so it always reflects the live message set.
/// </summary>
public sealed record UiInboxField(
    string Source,
    string Path,
    string Label,
    string Kind,
    IReadOnlyList<string> Values,
    IReadOnlyList<string> AppliesTo,
    // When set, this field applies to many similar paths (e.g. one `Amount (net)` per
    // posting). It then filters by presence and by the Values of EVERY variant. Null for
    // ordinary single-path fields.
    string? AggregatePath = null);
