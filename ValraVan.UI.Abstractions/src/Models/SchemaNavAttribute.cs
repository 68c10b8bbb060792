namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// One attribute row of the schema navigation.
/// <list type="bullet">
///   <item><description><see cref="Code"/>: the attribute's code.</description></item>
///   <item><description><see cref="Hierarchical"/>: whether the attribute's values form a hierarchy.</description></item>
///   <item><description><see cref="Values"/>: the values offered for the attribute.</description></item>
///   <item><description><see cref="Label"/>: optional display label.</description></item>
///   <item><description><see cref="GroupCode"/>: optional code of the group the row belongs to.</description></item>
///   <item><description><see cref="IsComposite"/>: whether the row stands for a composite attribute.</description></item>
/// </list>
/// </summary>
public sealed record SchemaNavAttribute(
    string Code,
    bool Hierarchical,
    IReadOnlyList<SchemaNavValue> Values,
    string? Label = null,
    string? GroupCode = null,
    bool IsComposite = false);
