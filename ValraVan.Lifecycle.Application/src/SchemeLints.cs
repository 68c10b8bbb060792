using ValraVan.Lifecycle.Abstractions;
using ValraVan.SharedKernel.Approvals;
using NReco.Linq;

namespace ValraVan.Lifecycle.Application;

/// <summary>
/// Lints over a <see cref="LifecycleScheme"/>. They flag schemes that are <em>valid</em>
/// but almost certainly a mistake.
///
/// <para><b>Severity.</b> A lint finding is returned, not thrown: the scheme is
/// legal, the lint just doubts the author's intent.</para>
///
/// <para><b>Rules.</b></para>
/// <list type="number">
///   <item><description><c>unreachable_state</c> — a state with no incoming chain from
///     the scheme's initial state. (Static graph reachability.)</description></item>
///   <item><description><c>dead_end</c> — a non-terminal state with no outgoing
///     transition.</description></item>
///   <item><description><c>illegal_cycle</c> — a state with a transition back to the
///     initial state.</description></item>
///   <item><description><c>effect_chain_too_long</c> — a transition carrying more than
///     <see cref="MaxEffectsPerTransition"/> effects.</description></item>
///   <item><description><c>effect_applies_to_mismatch</c> — an <see cref="EffectStep"/>'s
///     declared AppliesTo does not select the scheme's entity type.</description></item>
///   <item><description><c>compensation_on_non_plugin_op</c> /
///     <c>compensation_name_blank</c> — a compensation on an effect that cannot carry
///     one, or with a blank operation name.</description></item>
///   <item><description><c>invalid_guard_expression</c> — a transition guard that does
///     not parse.</description></item>
///   <item><description><c>form_applies_to_mismatch</c>, <c>form_duplicate_field</c>,
///     <c>form_enum_without_options</c> — form shape checks.</description></item>
/// </list>
/// <para>Approver parameter problems of effect steps are reported with their own codes.</para>
/// </summary>
public static class SchemeLints
{
    /// <summary>
    /// Maximum effect-chain length before <c>effect_chain_too_long</c> fires.
    /// </summary>
    public const int MaxEffectsPerTransition = 50;

    /// <summary>
    /// Returns every finding rather than stopping at the first. An empty list means no lint fired,
    /// not that the scheme was checked for anything beyond these rules.
    /// </summary>
    public static IReadOnlyList<LintFinding> Validate(LifecycleScheme scheme)
    {
        ArgumentNullException.ThrowIfNull(scheme);

        var findings = new List<LintFinding>();
        // Computed once before the state loop so each state's membership test is a set lookup
        // instead of a fresh graph walk.
        var reachable = Reachable(scheme);

        foreach (var state in scheme.States)
        {
            // Comparison is ordinal, so a state whose id differs from a transition target only by
            // case counts as unreachable.
            if (!reachable.Contains(state.Id))
            {
                findings.Add(new LintFinding(
                    "unreachable_state",
                    $"State '{state.Id}' is unreachable from the initial state."));
            }

            // A self-loop counts as an outgoing transition, so a state that only transitions to
            // itself is not reported as a dead end.
            if (!state.IsTerminal && !scheme.OutgoingFrom(state.Id).Any())
            {
                findings.Add(new LintFinding(
                    "dead_end",
                    $"Non-terminal state '{state.Id}' has no outgoing transition."));
            }

            // This also fires on the initial state's own self-loop, since that targets the initial
            // state too. Each state yields at most one finding, however many such transitions it
            // has.
            if (scheme.OutgoingFrom(state.Id).Any(t =>
                    string.Equals(t.ToStateId, scheme.InitialStateId, StringComparison.Ordinal)))
            {
                findings.Add(new LintFinding(
                    "illegal_cycle",
                    $"State '{state.Id}' transitions back to the initial state '{scheme.InitialStateId}'."));
            }
        }

        foreach (var transition in scheme.Transitions)
        {
            // Strictly greater than, so a transition with exactly 50 effects passes and 51 fires.
            if (transition.Effects.Count > MaxEffectsPerTransition)
            {
                findings.Add(new LintFinding(
                    "effect_chain_too_long",
                    $"Transition '{transition.Id}' has {transition.Effects.Count} effects, " +
                    $"exceeding the saga cap of {MaxEffectsPerTransition}."));
            }

            foreach (var effect in transition.Effects)
            {
                // Approver problems keep the code chosen by ParameterProblems, so their codes are
                // not fixed by this class.
                foreach (var problem in ApproverTargets.ParameterProblems(effect.Parameters))
                {
                    findings.Add(new LintFinding(
                        problem.Code,
                        $"Effect '{effect.Id}' on transition '{transition.Id}': {problem.Message}."));
                }

                if (!effect.AppliesTo.IsSatisfiedBy(scheme.EntityType, scheme.EntityBaseTypes))
                {
                    findings.Add(new LintFinding(
                        "effect_applies_to_mismatch",
                        $"Effect '{effect.Id}' on transition '{transition.Id}' declares AppliesTo " +
                        $"{effect.AppliesTo.Kind}{(effect.AppliesTo.TypeName is null ? "" : $"('{effect.AppliesTo.TypeName}')")}, " +
                        $"not satisfied by the scheme's entity type '{scheme.EntityType}'."));
                }

                // A null name means no compensation. A non-null but empty or whitespace name still
                // enters this branch and is caught below.
                if (effect.CompensationOperationName is not null)
                {
                    // For non-plugin effects the kind finding is reported alone, so a blank name
                    // there does not also produce compensation_name_blank.
                    if (effect.Kind != EffectKind.PluginOp)
                    {
                        findings.Add(new LintFinding(
                            "compensation_on_non_plugin_op",
                            $"Effect '{effect.Id}' on transition '{transition.Id}' is a {effect.Kind} effect " +
                            $"carrying a compensation ('{effect.CompensationOperationName}'). Only plugin-op " +
                            "effects can be compensated: a SetField/Webhook effect has no plugin name to " +
                            "dispatch the compensation to."));
                    }
                    else if (string.IsNullOrWhiteSpace(effect.CompensationOperationName))
                    {
                        findings.Add(new LintFinding(
                            "compensation_name_blank",
                            $"Effect '{effect.Id}' on transition '{transition.Id}' has a blank compensation " +
                            "operation name. A blank op name is not rejected downstream — it is silently " +
                            "coerced to the plugin's generic Exec operation."));
                    }
                }
            }

            // Guard-expression parse check (fail-fast — a guard that does not
            // parse would otherwise only surface at transition time).
            if (!string.IsNullOrWhiteSpace(transition.Condition))
            {
                // Only parsing is attempted; nothing is evaluated, so a guard that parses but
                // fails at run time is not caught here. Whitespace-only conditions are skipped
                // above and treated as no guard.
                try
                {
                    // A new parser is used for each transition, so no parser state carries over
                    // between guards.
                    _ = new LambdaParser().Parse(transition.Condition);
                }
                catch (Exception ex)
                {
                    // Any exception from parsing is caught, so a parser failure of any kind
                    // becomes a finding and never aborts the whole lint run.
                    findings.Add(new LintFinding(
                        "invalid_guard_expression",
                        $"Transition '{transition.Id}' has a guard that does not parse: {ex.Message}"));
                }
            }

            // Form shape checks.
            if (transition.Form is { } form)
            {
                LintForm(findings, transition.Id, form, scheme);
            }
        }

        return findings;
    }

    private static void LintForm(
        List<LintFinding> findings, string transitionId, LifecycleForm form, LifecycleScheme scheme)
    {
        if (!form.AppliesTo.IsSatisfiedBy(scheme.EntityType, scheme.EntityBaseTypes))
        {
            findings.Add(new LintFinding(
                "form_applies_to_mismatch",
                $"Form on transition '{transitionId}' declares AppliesTo " +
                $"{form.AppliesTo.Kind}{(form.AppliesTo.TypeName is null ? "" : $"('{form.AppliesTo.TypeName}')")}, " +
                $"not satisfied by the scheme's entity type '{scheme.EntityType}'."));
        }

        // Ordinal set, so "Note" and "note" are distinct fields. A name appearing three times
        // yields two duplicate findings.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in form.Fields)
        {
            if (!seen.Add(field.Name))
            {
                findings.Add(new LintFinding(
                    "form_duplicate_field",
                    $"Form on transition '{transitionId}' has a duplicate field name '{field.Name}'."));
            }

            // A null options list and an empty one are treated alike.
            if (field.Type == FormFieldType.Enum && (field.Options is null || field.Options.Count == 0))
            {
                findings.Add(new LintFinding(
                    "form_enum_without_options",
                    $"Enum field '{field.Name}' on transition '{transitionId}' has no options."));
            }
        }
    }

    /// <summary>
    /// Breadth-first walk from the initial state over OutgoingFrom. The initial id is seeded as
    /// visited even if no state with that id is declared, so it is never itself reported.
    /// </summary>
    private static HashSet<string> Reachable(LifecycleScheme scheme)
    {
        var visited = new HashSet<string>(StringComparer.Ordinal) { scheme.InitialStateId };
        var queue = new Queue<string>();
        queue.Enqueue(scheme.InitialStateId);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            foreach (var t in scheme.OutgoingFrom(id))
            {
                // Add returns false for ids already seen, which stops cycles from re-enqueuing
                // states and keeps the walk finite.
                if (visited.Add(t.ToStateId))
                {
                    queue.Enqueue(t.ToStateId);
                }
            }
        }

        return visited;
    }
}
