/*
 * Tests ValidationRuleEvaluator on a context dictionary: whether a rule's condition makes it
 * apply, whether the target value passes the kind's check, and how cross-field rules and
 * unevaluable conditions come out.
 */
using Microsoft.Extensions.Logging.Abstractions;
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.Validation.Application;

namespace ValraVan.Tests.Validation.Application;

public class ValidationRuleEvaluatorTests
{
    private readonly ValidationRuleEvaluator _evaluator = new(NullLogger<ValidationRuleEvaluator>.Instance);

    /// <summary>
    /// Rows: retail 150 is over max 100, and 50 is within. abc is not a number and fails. Wholesale
    /// makes the condition false, and a rule that does not apply counts as satisfied.
    /// </summary>
    [Theory]
    [InlineData("retail", "150", true, false)]
    [InlineData("retail", "50", true, true)]
    [InlineData("retail", "abc", true, false)]
    [InlineData("wholesale", "150", false, true)]
    public void Range_rule_applies_by_condition_and_checks_the_target_value(string channel, string qty, bool applies, bool satisfied)
    {
        var rule = Rules.Make(ValidationRuleKind.Range, condition: "channel == \"retail\"", parameters: [("min", "1"), ("max", "100")]);
        // The target field qty is read from the context key value.qty.
        var outcome = _evaluator.Evaluate([rule], new Dictionary<string, object?> { ["channel"] = channel, ["value.qty"] = qty })[0];
        Assert.Equal((applies, satisfied), (outcome.Applies, outcome.Satisfied));
    }

    [Theory]
    [InlineData(ValidationRuleKind.Required, null, false)]
    [InlineData(ValidationRuleKind.Required, "  ", false)]
    [InlineData(ValidationRuleKind.Pattern, "AB-12", true)]
    [InlineData(ValidationRuleKind.Pattern, "ab12", false)]
    [InlineData(ValidationRuleKind.Pattern, null, true)]
    [InlineData(ValidationRuleKind.Checksum, "4006381333931", true)]
    [InlineData(ValidationRuleKind.Checksum, "4006381333932", false)]
    public void Typed_checks_judge_the_value(ValidationRuleKind kind, string? value, bool satisfied)
    {
        // The regex and checksum scheme are passed to every kind. A null value fails Required but
        // is expected to pass Pattern, and the two checksum values differ only in their last
        // digit.
        var rule = Rules.Make(kind, parameters: [("regex", "^[A-Z]{2}-\\d+$"), ("scheme", "gs1-mod10")]);
        var outcome = _evaluator.Evaluate([rule], new Dictionary<string, object?> { ["value.qty"] = value })[0];
        Assert.Equal(satisfied, outcome.Satisfied);
    }

    [Fact]
    public void Cross_field_rule_is_its_condition_and_an_unevaluable_condition_fails_closed()
    {
        var cross = Rules.Make(ValidationRuleKind.CrossField, condition: "low <= high");
        var missingVar = Rules.Make(ValidationRuleKind.Required, condition: "undeclared == 1");
        var outcomes = _evaluator.Evaluate([cross, missingVar],
            new Dictionary<string, object?> { ["low"] = 5m, ["high"] = 2m, ["value.qty"] = "1" });

        // 5 <= 2 is false, so the cross-field rule is violated. The second rule's condition names
        // a variable absent from the context and is expected to count as violated rather than
        // skipped.
        Assert.True(outcomes[0].Violated);
        Assert.True(outcomes[1].Violated);
    }
}
