using System.Text.RegularExpressions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Validation;
using NReco.Linq;
using ValraVan.Predicates;

namespace ValraVan.Validation.Application;

/// <summary>
/// The install-time rule LINTER: a provider's validation.json proposal is linted against its OWN declared
/// context schema BEFORE it is sealed into the plugin bundle. Pure questions a rule can never opt out of: is the code
/// well-formed, does the target exist on the plugin's surface (an unknown target = a hard lint FAIL — a rule citing a
/// column the plugin never declared can never fire, so the manifest claim is wrong), are the params well-formed for the
/// kind (a regex that does not compile, a range that is incoherent, a checksum scheme the runtime does not even know),
/// and does the condition PARSE against the declared schema (not merely "contains =="). Untyped variables evaluate to null
/// and are declared unknown — a null comparison went silently permissive for seven letters.
/// </summary>
public static class ValidationRuleLinter
{
    /// <summary>The checksum schemes the runtime ChecksumEngine implements (lint rejects anything else — a rule citing
    /// an unimplemented scheme is a guaranteed silent 'passed.no.opinion').</summary>
    public static readonly IReadOnlyList<string> ChecksumSchemes =
        ["gs1-mod10", "iban-mod97", "iso7064-mod11-10"];

    public static IReadOnlyList<RuleLintFinding> Validate(
        ValidationRule rule,
        ValidationContextSchema contextSchema,
        IReadOnlyList<ValidationTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(contextSchema);
        ArgumentNullException.ThrowIfNull(targets);

        var findings = new List<RuleLintFinding>();

        // This rejects codes with leading or trailing whitespace as well as blank ones. For
        // example, " vat" yields invalid_code.
        if (string.IsNullOrWhiteSpace(rule.Code) || rule.Code.Trim() != rule.Code)
            findings.Add(new("invalid_code", "Rule code must be a non-empty trimmed identifier."));

        // A target matches only when both the kind and the code match. The code comparison is
        // ordinal, so "Sku" and "sku" are different targets.
        if (!targets.Any(t => t.Kind == rule.Target.Kind && string.Equals(t.Code, rule.Target.Code, StringComparison.Ordinal)))
            findings.Add(new("unknown_target",
                $"Target {rule.Target.Kind}:'{rule.Target.Code}' is not declared by plugin '{rule.PluginKey}'."));

        // Every check adds to the same list instead of returning early, so one call reports every
        // problem the rule has.
        LintParams(rule, findings);

        LintCondition(rule, contextSchema, findings);
        return findings;
    }

    private static void LintParams(ValidationRule rule, List<RuleLintFinding> findings)
    {
        switch (rule.Kind)
        {
            case ValidationRuleKind.Pattern:
                // The 200 ms timeout is passed only so the constructor validates it alongside the
                // pattern. This check only confirms that the pattern compiles and never runs it.
                if (!rule.Params.TryGetValue("regex", out var pattern) || string.IsNullOrWhiteSpace(pattern))
                    findings.Add(new("missing_param", "Pattern rules require params.regex."));
                else
                    try { _ = new Regex(pattern, RegexOptions.None, TimeSpan.FromMilliseconds(200)); }
                    catch (ArgumentException e)
                    { findings.Add(new("invalid_regex", "params.regex does not compile: " + e.Message)); }
                break;
            case ValidationRuleKind.Range:
                var hasMin = TryDec(rule, "min", out var min, findings);
                var hasMax = TryDec(rule, "max", out var max, findings);
                // The ContainsKey checks stop a second "missing_param" finding when a key is
                // present but fails to parse, since TryDec has already reported "invalid_param"
                // for it.
                if (!hasMin && !hasMax && !rule.Params.ContainsKey("min") && !rule.Params.ContainsKey("max"))
                    findings.Add(new("missing_param", "Range rules require params.min and/or params.max."));
                // The comparison runs only when both bounds parsed. A single bound is a valid
                // open-ended range.
                if (hasMin && hasMax && min > max)
                    findings.Add(new("incoherent_range", $"params.min ({min}) exceeds params.max ({max})."));
                break;
            case ValidationRuleKind.Checksum:
                // The scheme lookup is ordinal and case-sensitive, so "GS1-MOD10" is rejected.
                if (!rule.Params.TryGetValue("scheme", out var scheme) || !ChecksumSchemes.Contains(scheme))
                    findings.Add(new("unknown_checksum_scheme",
                        "Checksum rules require params.scheme ∈ [" + string.Join(", ", ChecksumSchemes) + "]."));
                break;
            case ValidationRuleKind.CrossField:
                // The CONDITION is the whole rule.
                if (string.IsNullOrWhiteSpace(rule.Condition))
                    findings.Add(new("missing_condition", "CrossField rules ARE their condition — a null condition would always fail."));
                break;
        }
    }

    private static bool TryDec(ValidationRule rule, string key, out decimal value, List<RuleLintFinding> findings)
    {
        value = 0;
        // An absent key is not reported here. The caller decides whether a missing bound is an
        // error.
        if (!rule.Params.TryGetValue(key, out var raw)) return false;
        if (UserDecimal.TryParse(raw, out value)) return true;
        findings.Add(new("invalid_param", $"params.{key} must be a decimal; got '{raw}'."));
        return false;
    }

    /// <summary>The lint's teeth: the condition must PARSE, every identifier must be a
    /// context variable the plugin DECLARED, and a probe evaluation against the declared schema must succeed (evaluation
    /// error or a non-boolean result is a refused rule — a condition that cannot answer yes/no would silently no-op in
    /// runtime).</summary>
    private static void LintCondition(ValidationRule rule, ValidationContextSchema schema, List<RuleLintFinding> findings)
    {
        // A blank condition is skipped here. Only CrossField rules require a condition, and
        // LintParams already reports that case.
        if (string.IsNullOrWhiteSpace(rule.Condition)) return;

        IReadOnlySet<string> identifiers;
        // Any exception thrown by Extract is treated as a parse failure and reported with its
        // message.
        try { identifiers = NRecoPredicateCore.ExtractVariables(rule.Condition); }
        catch (Exception e)
        {
            findings.Add(new("invalid_condition", "Condition does not parse: " + e.Message));
            return;
        }

        // Ordinal sorting keeps the finding message stable for a given set of undeclared names.
        var undeclared = identifiers.Where(v => !schema.Variables.ContainsKey(v)).OrderBy(v => v, StringComparer.Ordinal).ToList();
        if (undeclared.Count > 0)
        {
            findings.Add(new("unknown_condition_variable",
                "Condition references variables the plugin never declared: " + string.Join(", ", undeclared) + "."));
            // The probe run is skipped here, because an undeclared identifier would have no entry
            // in the probe dictionary.
            return;
        }

        var p = new LambdaParser();
        var probe = schema.Variables.ToDictionary(kv => kv.Key, object? (kv) => kv.Value switch
        {
            ValidationContextType.Decimal => 0m,
            ValidationContextType.Bool => false,
            ValidationContextType.DateTime => new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            _ => string.Empty,
        }, StringComparer.Ordinal);

        try
        {
            // Only the success path and the type of the result are checked here. A false result is
            // still accepted, because the rule only has to be able to answer yes or no.
            var result = p.Eval(rule.Condition, probe);
            if (result is not bool)
                findings.Add(new("condition_not_boolean",
                    "Condition evaluates to a non-boolean against the declared context."));
        }
        catch (Exception e)
        {
            findings.Add(new("invalid_condition",
                "Condition failed a probe evaluation against the declared context: " + e.Message));
        }
    }
}

/// <summary>
/// Code is a stable machine key, such as "unknown_target". Detail is the human-readable text.
/// </summary>
public sealed record RuleLintFinding(string Code, string Detail);
