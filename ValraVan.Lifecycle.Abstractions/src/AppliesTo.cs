namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// Which entities an effect's action applies to ("fütési lehetőségek" — Grid/FractAL-2.md §3.8). Evaluated,
/// never mutated. Scheduling reads this same predicate to decide an action's holder.
/// </summary>
public sealed record AppliesTo
{
    /// <summary>Applies to every entity regardless of type (the default).</summary>
    public static readonly AppliesTo Universal = new(AppliesToKind.Universal);

    /// <summary>Variant constructor meaning "this type" — exact <c>EntityTypeName</c> match (ADR-022).</summary>
    public static AppliesTo Exact(string typeName) => new(AppliesToKind.ExactType, typeName);

    /// <summary>Variant constructor meaning "this type and its descendants" — matches against the entity
    /// type's base-type chain, supplied at dispatch (ADR-022).</summary>
    public static AppliesTo Base(string typeName) => new(AppliesToKind.BaseType, typeName);

    /// <summary>
    /// Equality is by value over Kind and TypeName because this is a record, so a Universal built
    /// with a stray TypeName is not equal to the shared Universal instance.
    /// </summary>
    public AppliesToKind Kind { get; }

    /// <summary>Entity type name the variant is pinned to; <c>null</c> for <see cref="AppliesToKind.Universal"/>.</summary>
    public string? TypeName { get; }

    public AppliesTo(AppliesToKind kind, string? typeName = null)
    {
        // Only ExactType and BaseType need a name. Universal accepts a null name, and any name
        // passed with it is stored but never read when matching. The `is … or …` pattern groups
        // before `&&`, so the blank-name check applies to both named kinds.
        if (kind is AppliesToKind.ExactType or AppliesToKind.BaseType && string.IsNullOrWhiteSpace(typeName))
            throw new ArgumentException($"AppliesTo {kind} requires a non-empty TypeName.", nameof(typeName));
        Kind = kind;
        TypeName = typeName;
    }

    /// <summary>
    /// Decides whether the effect applies to an entity of <paramref name="entityType"/>; <paramref name="baseTypes"/>
    /// is the entity type's base-type chain (ADR-022), consulted only for <see cref="AppliesToKind.BaseType"/>.
    /// Pure (ADR-004) — the dispatch-time type data is a parameter, the same shape as <c>InputScope</c>'s.
    /// </summary>
    public bool IsSatisfiedBy(string entityType, IReadOnlyList<string> baseTypes)
    {
        // This check runs before the switch, so every kind, Universal included, rejects a null
        // chain. Pass an empty list for a type with no bases.
        ArgumentNullException.ThrowIfNull(baseTypes);
        // BaseType also matches the type itself. For example, Base("Asset") is satisfied by
        // "Asset" with an empty chain, and by "Laptop" with chain ["Device","Asset"]. All
        // comparisons are ordinal, so a case difference means no match. Kind values outside the
        // enum fall to false, and TypeName! relies on the constructor check.
        return Kind switch
        {
            AppliesToKind.Universal => true,
            AppliesToKind.ExactType => string.Equals(TypeName, entityType, StringComparison.Ordinal),
            AppliesToKind.BaseType => string.Equals(TypeName, entityType, StringComparison.Ordinal)
                || baseTypes.Contains(TypeName!, StringComparer.Ordinal),
            _ => false,
        };
    }
}
