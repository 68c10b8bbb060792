using ValraVan.Plugin.Abstractions.Validation;

namespace ValraVan.Validation.Application;

/// <summary>Per-entity outcome of one rule.</summary>
public sealed record RuleOutcome(ValidationRule Rule, bool Applies, bool Satisfied, string Detail)
{
    /// <summary>True when the rule applies but is not satisfied.</summary>
    public bool Violated => Applies && !Satisfied;
}
