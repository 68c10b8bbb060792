/*
 * Tests ValidationRuleLinter.Validate against a two-variable context schema and one field target:
 * each bad rule must yield exactly its one finding code, and a well-formed rule none.
 */
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.Validation.Application;

namespace ValraVan.Tests.Validation.Application;

public class ValidationRuleLinterTests
{
    private static readonly ValidationContextSchema Schema = new(new Dictionary<string, ValidationContextType>
    {
        ["channel"] = ValidationContextType.Text,
        ["price"] = ValidationContextType.Decimal,
    });

    private static readonly ValidationTarget[] Targets = [new(ValidationTargetKind.Field, "qty")];

    /// <summary>
    /// Each rule breaks one thing: a leading space in the code, a target differing only by case, a
    /// broken regex, min above max, a non-numeric bound, no bounds, an upper-case scheme name, a
    /// cross-field rule without a condition, an unknown variable, an unparsable condition and a
    /// non-boolean one.
    /// </summary>
    public static TheoryData<ValidationRule, string> BadRules => new()
    {
        { Rules.Make(ValidationRuleKind.Required) with { Code = " qty" }, "invalid_code" },
        { Rules.Make(ValidationRuleKind.Required, target: "Qty"), "unknown_target" },
        { Rules.Make(ValidationRuleKind.Pattern, parameters: ("regex", "([")), "invalid_regex" },
        { Rules.Make(ValidationRuleKind.Range, parameters: [("min", "10"), ("max", "1")]), "incoherent_range" },
        { Rules.Make(ValidationRuleKind.Range, parameters: ("min", "ten")), "invalid_param" },
        { Rules.Make(ValidationRuleKind.Range), "missing_param" },
        { Rules.Make(ValidationRuleKind.Checksum, parameters: ("scheme", "GS1-MOD10")), "unknown_checksum_scheme" },
        { Rules.Make(ValidationRuleKind.CrossField), "missing_condition" },
        { Rules.Make(ValidationRuleKind.Required, condition: "colour == \"red\""), "unknown_condition_variable" },
        { Rules.Make(ValidationRuleKind.Required, condition: "price >"), "invalid_condition" },
        { Rules.Make(ValidationRuleKind.Required, condition: "price + 1"), "condition_not_boolean" },
    };

    /// <summary>
    /// Comparing with [code] also fails if extra findings appear, so min "ten" alone must give only
    /// invalid_param and no complaint about the missing max.
    /// </summary>
    [Theory]
    [MemberData(nameof(BadRules))]
    public void Bad_rules_get_their_finding(ValidationRule rule, string code)
        => Assert.Equal([code], ValidationRuleLinter.Validate(rule, Schema, Targets).Select(f => f.Code));

    [Fact]
    public void A_well_formed_rule_lints_clean()
    {
        // The max uses a comma decimal, 99,5, and is expected to be accepted.
        var rule = Rules.Make(ValidationRuleKind.Range, condition: "channel == \"retail\" && price > 0", parameters: [("min", "1"), ("max", "99,5")]);
        Assert.Empty(ValidationRuleLinter.Validate(rule, Schema, Targets));
    }
}
