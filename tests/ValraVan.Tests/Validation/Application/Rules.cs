/*
 * Builds validation rules for the tests with a fixed code, plugin key, field target and Warn
 * severity, so each test sets only the kind, target, condition and parameters.
 */
using ValraVan.Plugin.Abstractions.Validation;

namespace ValraVan.Tests.Validation.Application;

internal static class Rules
{
    /// <summary>
    /// Parameter keys must be distinct, because ToDictionary throws on a repeated key.
    /// </summary>
    public static ValidationRule Make(ValidationRuleKind kind, string target = "qty", string? condition = null,
        params (string Key, string Value)[] parameters) =>
        new("qty-rule", "shop", new ValidationTargetRef(ValidationTargetKind.Field, target), kind,
            parameters.ToDictionary(p => p.Key, p => p.Value), condition, ValidationSeverity.Warn,
            new Dictionary<string, string>(), []);
}
