namespace ValraVan.Lifecycle.Abstractions;

/// <summary>
/// A state of a lifecycle: an immutable label plus per-field editability grants. Editability is a
/// declared, mechanical rule of the state — the same for every assigned user (the doc notes no fine-grained
/// per-state role grant: "the same permission exists in all lifecycle stages"); gating <i>who</i> may move
/// is the separate, assignment-bound concern in <c>Can_Modify_Data.md</c>, not this rule.
/// </summary>
public sealed record LifecycleState(
    string Id,
    string Name,
    bool IsInitial,
    bool IsTerminal,
    IReadOnlyList<FieldGrant> Grants)
{
    /// <summary>Field editability in this state; <c>false</c> when no grant is declared for it.</summary>
    public bool IsEditable(string field) =>
        Grants.FirstOrDefault(g => string.Equals(g.Field, field, StringComparison.Ordinal))?.Editable ?? false;
}
