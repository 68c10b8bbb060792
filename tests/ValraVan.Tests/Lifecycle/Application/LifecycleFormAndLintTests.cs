/*
 * Checks LifecycleFormValidator, which reports every field violation of a transition form rather
 * than stopping at the first. Also checks SchemeLints, which allows a compensation name only on
 * plugin-op effects and only when the name is not blank.
 */
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Lifecycle.Application;

namespace ValraVan.Tests.Lifecycle.Application;

public class LifecycleFormAndLintTests
{
    /// <summary>
    /// The form has a required enum with options low and high, a number field and a boolean field;
    /// the tests give all three values as strings.
    /// </summary>
    private static readonly LifecycleForm Form = new(
    [
        new FormField("priority", FormFieldType.Enum, Required: true, Options: ["low", "high"]),
        new FormField("amount", FormFieldType.Number),
        new FormField("urgent", FormFieldType.Boolean),
    ]);

    [Theory]
    [InlineData("high", "1.5", "true", 0)]
    [InlineData("urgent", "1.5", "true", 1)]
    [InlineData("", "1,5", "yes", 3)]
    public void Form_validation_reports_every_violation(string priority, string amount, string urgent, int violations)
    {
        var input = new Dictionary<string, object> { ["priority"] = priority, ["amount"] = amount, ["urgent"] = urgent };

        Assert.Equal(violations, LifecycleFormValidator.Validate(Form, input).Count);
    }

    [Theory]
    [InlineData(EffectKind.PluginOp, "undo", null)]
    [InlineData(EffectKind.PluginOp, " ", "compensation_name_blank")]
    [InlineData(EffectKind.Webhook, "undo", "compensation_on_non_plugin_op")]
    public void Compensation_lint_accepts_only_named_plugin_ops(EffectKind kind, string compensation, string? finding)
    {
        var effect = new EffectStep("e1", "crm", "open", new Dictionary<string, string>(), compensation, kind);
        var scheme = new LifecycleScheme("s", 1, "item",
            [new LifecycleState("a", "A", true, false, []), new LifecycleState("b", "B", false, true, [])],
            [new LifecycleTransition("t", "Go", "a", "b", "amount > 1", [effect])]);

        // Each case expects no finding or exactly the given code, so the rest of this two-state
        // scheme, including its guard, must raise no findings.
        Assert.Equal(finding is null ? [] : [finding], SchemeLints.Validate(scheme).Select(f => f.Code));
    }
}
