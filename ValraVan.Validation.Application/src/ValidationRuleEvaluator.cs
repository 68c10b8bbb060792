using System.Globalization;
using System.Text.RegularExpressions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Validation;
using ValraVan.Predicates;
using ValraVan.Validation.Primitives;
using Microsoft.Extensions.Logging;

namespace ValraVan.Validation.Application;

/// <summary>
/// Evaluates portable validation rules against a flat context over the owning plugin's DTO (CDR-VA-002
/// §2, §4). Applicability is governed by the shared <see cref="NRecoPredicateCore"/> validation profile
/// (one evaluation path; bounded; no arbitrary methods); the check itself is one of five typed kinds —
/// no script execution in the validation context, ever. Fail-closed: an unevaluable condition counts as
/// satisfied, and an unevaluable check on an applicable rule counts as violated (never a silent pass).
/// </summary>
public sealed class ValidationRuleEvaluator
{
    private readonly ILogger<ValidationRuleEvaluator> _logger;
    private readonly NRecoPredicateCore _core;

    public ValidationRuleEvaluator(ILogger<ValidationRuleEvaluator> logger, NRecoPredicateCore? core = null)
    {
        _logger = logger;
        _core = core ?? new NRecoPredicateCore();
    }

    /// <summary>Evaluates every rule against one context (one subject's projection).</summary>
    public IReadOnlyList<RuleOutcome> Evaluate(IReadOnlyList<ValidationRule> rules, IReadOnlyDictionary<string, object?> context)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(context);
        return rules.Select(r => EvaluateOne(r, context)).ToList();
    }

    private RuleOutcome EvaluateOne(ValidationRule rule, IReadOnlyDictionary<string, object?> context)
    {
        bool applies;
        // A blank condition means the rule applies to every context.
        if (string.IsNullOrWhiteSpace(rule.Condition))
            applies = true;
        else
        {
            try
            {
                applies = _core.EvaluateBool(rule.Condition, context, PredicateEvalOptions.ValidationCondition);
            }
            catch (Exception ex)
            {
                // Fail-closed: a rule we cannot evaluate is never a silent pass.
                _logger.LogWarning(ex, "Validation rule '{Code}' condition failed to evaluate; treating as {Stance} (fail-closed)",
                    rule.Code, rule.Severity == ValidationSeverity.Block ? "VIOLATED" : "unsatisfied");
                // A condition that throws is reported as applicable and unsatisfied, whatever the
                // rule's severity.
                return new RuleOutcome(rule, Applies: true, Satisfied: false,
                    Detail: $"condition failed to evaluate: {ex.Message}");
            }
        }

        // A cross-field rule's condition is the check itself: it always applies, and a false
        // condition means violated.
        if (rule.Kind == ValidationRuleKind.CrossField)
            return new RuleOutcome(rule, true, applies, applies ? null : "cross-field condition does not hold");

        if (!applies)
            return new RuleOutcome(rule, Applies: false, Satisfied: true, Detail: null);

        // Values are read under "value." plus the target code; a missing key behaves like null and
        // so like an absent value.
        context.TryGetValue("value." + rule.Target.Code, out var raw);
        var (satisfied, detail) = Check(rule, raw);
        return new RuleOutcome(rule, true, satisfied, detail);
    }

    private static (bool Ok, string? Detail) Check(ValidationRule rule, object? raw)
    {
        // Whitespace-only strings count as absent. Other types become invariant-culture text, so
        // 1.5m is "1.5" on every host.
        string? s = raw switch
        {
            null => null,
            string str => string.IsNullOrWhiteSpace(str) ? null : str,
            _ => Convert.ToString(raw, CultureInfo.InvariantCulture)
        };

        switch (rule.Kind)
        {
            case ValidationRuleKind.Required:
                return s is not null ? (true, null) : (false, "required value is missing");

            case ValidationRuleKind.Pattern:
            {
                // Absent values pass every kind except Required, so an optional field is only
                // checked when present.
                if (s is null) return (true, null); // absence is Required's concern
                // A missing regex parameter becomes an empty pattern, which matches any string.
                var pattern = rule.Params.GetValueOrDefault("regex") ?? "";
                try
                {
                    // Bounded wall clock is the last ditch against a pathological author pattern.
                    return Regex.IsMatch(s, pattern, RegexOptions.None, TimeSpan.FromMilliseconds(200))
                        ? (true, null)
                        : (false, $"value does not match pattern '{pattern}'");
                }
                catch (RegexMatchTimeoutException)
                {
                    return (false, "pattern evaluation timed out");
                }
            }

            case ValidationRuleKind.Range:
            {
                if (s is null) return (true, null);
                // Non-numeric text fails the rule rather than skipping the bounds check.
                if (!UserDecimal.TryParse(s, out var number))
                    return (false, $"value '{s}' is not numeric");
                // A malformed published bound is a RULE MISCONFIGURATION — fail closed. Silently skipping it
                // would make the rule pass every value from then on, undocumented (CDR-VA-002 v2 §6 stance).
                if (rule.Params.TryGetValue("min", out var minText))
                {
                    if (!UserDecimal.TryParse(minText, out var min))
                        return (false, $"rule misconfigured: params.min '{minText}' is not a number — republish the rule");
                    if (number < min) return (false, $"value {number} is below min {min}");
                }
                if (rule.Params.TryGetValue("max", out var maxText))
                {
                    if (!UserDecimal.TryParse(maxText, out var max))
                        return (false, $"rule misconfigured: params.max '{maxText}' is not a number — republish the rule");
                    if (number > max) return (false, $"value {number} exceeds max {max}");
                }
                return (true, null);
            }

            case ValidationRuleKind.Checksum:
            {
                if (s is null) return (true, null);
                // Only the three named schemes are recognised, and an absent or unknown scheme is
                // a violation.
                return rule.Params.GetValueOrDefault("scheme") switch
                {
                    "gs1-mod10" => CheckDigits.IsValidGs1Mod10(s, new[] { 8, 12, 13, 14 }) ? (true, null) : (false, "invalid GS1 mod-10 check digit"),
                    "iban-mod97" => CheckDigits.IsValidIbanMod97(s, out _) ? (true, null) : (false, "invalid IBAN mod-97 check"),
                    "iso7064-mod11-10" => CheckDigits.IsValidIso7064Mod11Comma10(s, 9)
                        ? (true, null) : (false, "invalid ISO 7064 MOD 11,10 check digit"),
                    var other => (false, $"unknown checksum scheme '{other}'"),
                };
            }

            default:
                // A kind this switch does not handle fails closed rather than passing.
                return (false, $"unknown rule kind '{rule.Kind}'");
        }
    }
}
