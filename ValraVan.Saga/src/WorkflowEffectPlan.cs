using System;
using System.Collections.Generic;
using System.Linq;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Saga;

/// <summary>
/// Builds a declaration-order <see cref="AuthoredSagaDefinition"/> from build-time
/// workflow effect declarations — how the generator turns one `&lt;Process&gt;` case
/// into a runnable saga plan (US-0029, DOC-0012 §4.3 closing paragraph).
/// </summary>
/// <remarks>
/// Kind mapping, fixed here so the generator merely calls this:
/// <list type="bullet">
/// <item><description><see cref="WorkflowEffectKind.Fail"/> becomes a
/// refused step carrying <see cref="SagaStepErrorCodes.AuthoredFailure"/> and the
/// declared reason;</description></item>
/// <item><description><see cref="WorkflowEffectKind.Subprocess"/> becomes a
/// <see cref="SagaStepKind.Subprocess"/> step;</description></item>
/// <item><description><see cref="WorkflowEffectKind.StatusProjection"/> becomes a
/// <see cref="SagaStepKind.StatusProjection"/> step;</description></item>
/// <item><description>every other kind that resolves in the caller's action catalog
/// becomes a step carrying the effect's plugin / operation / action id / parameters /
/// suspend switch.</description></item>
/// </list>
/// An effect that does not resolve follows its
/// <see cref="WorkflowEffect.OrphanPolicy"/>: <see cref="WorkflowOrphanPolicy.Drop"/>
/// leaves it out deliberately (recorded in
/// <see cref="WorkflowEffectPlanResult.DroppedEffectIds"/>), and any other policy keeps
/// it, compiled as a refused step, so a case that wired work that does not exist fails
/// closed rather than reporting a green outcome.
/// </remarks>
public static class WorkflowEffectPlan
{
    /// <summary>Builds the plan from declarations already in stable <c>global_ordinal</c> order.</summary>
    /// <param name="key">Stable module/process identity carried by the plan.</param>
    /// <param name="version">Plan version — the generated [WorkItem] version.</param>
    /// <param name="effects">Declarations in <c>global_ordinal</c> order.</param>
    /// <param name="bindAction">
    /// Action-catalog resolution supplied by the caller (the catalog lives downstream of
    /// this package): returns the step kind a dispatchable effect's action binds, or
    /// <see langword="null"/> when it does not resolve.
    /// </param>
    public static WorkflowEffectPlanResult Build(
        string key,
        int version,
        IReadOnlyList<WorkflowEffect> effects,
        Func<WorkflowEffect, SagaStepKind?> bindAction)
    {
        // A null key throws ArgumentNullException, and an empty or whitespace key throws
        // ArgumentException. The version is not checked.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(effects);
        ArgumentNullException.ThrowIfNull(bindAction);

        // Each effect yields at most one step, so the effect count is an upper bound on the
        // capacity.
        var steps = new List<AuthoredSagaStep>(effects.Count);
        var dropped = new List<string>();

        // Each effect ends up as exactly one step or exactly one dropped id, and both lists keep
        // input order. Duplicate effect ids are passed through unchanged.
        foreach (var effect in effects)
        {
            // A declared failure is authored data, not a condition: compile it straight
            // into the failure step, before any catalog binding and with no orphan
            // branching.
            if (effect.Kind == WorkflowEffectKind.Fail)
            {
                // A refused step leaves Kind at its default, PluginOp, with an empty plugin and
                // operation. The refusal code is what marks it.
                steps.Add(new AuthoredSagaStep(
                    effect.Id,
                    new SagaStepPayload
                    {
                        RefusalCode = SagaStepErrorCodes.AuthoredFailure,
                        RefusalReason = AuthoredFailureReason(effect),
                    },
                    Compensation: null,
                    ContinueOnFailure: effect.ContinueOnFailure));
                continue;
            }

            // Sub-process and status-transition effects never call bindAction, so they are never
            // orphaned or dropped, whatever their orphan policy.
            var stepKind = effect.Kind switch
            {
                WorkflowEffectKind.Subprocess => (SagaStepKind?)SagaStepKind.Subprocess,
                WorkflowEffectKind.StatusProjection => (SagaStepKind?)SagaStepKind.StatusProjection,
                _ => bindAction(effect),
            };

            if (stepKind is null)
            {
                // Only Drop omits the effect. Every other policy value falls through to a refused
                // step.
                if (effect.OrphanPolicy == WorkflowOrphanPolicy.Drop)
                {
                    dropped.Add(effect.Id);
                    continue;
                }

                // The reason quotes ActionId as it stands, so an effect with no action id shows
                // empty quotes.
                steps.Add(new AuthoredSagaStep(
                    effect.Id,
                    new SagaStepPayload
                    {
                        RefusalCode = SagaStepErrorCodes.ActionOrphaned,
                        RefusalReason =
                            $"Effect '{effect.Id}' action '{effect.ActionId}' does not resolve in the " +
                            "action catalog.",
                    },
                    Compensation: null,
                    ContinueOnFailure: effect.ContinueOnFailure));
                continue;
            }

            // A blank action id becomes null: the step then carries no catalog identity.
            steps.Add(new AuthoredSagaStep(
                effect.Id,
                new SagaStepPayload
                {
                    Kind = stepKind.Value,
                    Plugin = effect.PluginName,
                    Operation = effect.OperationName,
                    ActionId = string.IsNullOrWhiteSpace(effect.ActionId) ? null : effect.ActionId,
                    Parameters = effect.Parameters,
                    SuspendUntilSignal = effect.SuspendUntilSignal,
                },
                Compensation(effect),
                ContinueOnFailure: effect.ContinueOnFailure));
        }

        return new WorkflowEffectPlanResult(
            new AuthoredSagaDefinition(key, version, steps),
            dropped);
    }

    // The failure reason of a declared failure: the author's own text first, then the
    // remaining parameters ordered by key.
    private static string AuthoredFailureReason(WorkflowEffect effect)
    {
        // A missing or blank "reason" falls back to a generated sentence that names the effect.
        var reason = effect.Parameters.GetValueOrDefault("reason");
        if (string.IsNullOrWhiteSpace(reason))
            reason = $"Effect '{effect.Id}' failed the case deliberately.";

        // Keys are sorted by ordinal order so the text is the same on every build. Only the exact
        // key "reason" is excluded, so "Reason" is listed among the extras. Example: reason=x,
        // b=2, a=1 gives "x (a=1, b=2)".
        var extras = effect.Parameters
            .Where(kv => !string.Equals(kv.Key, "reason", StringComparison.Ordinal))
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => kv.Key + "=" + kv.Value)
            .ToList();

        return extras.Count == 0
            ? reason
            : reason + " (" + string.Join(", ", extras) + ")";
    }

    // Only a plugin-op effect that declared its counterpart carries a reversal. An effect
    // with no compensation yields null; a declared compensation that cannot be dispatched
    // yields a refused intent rather than being skipped.
    private static SagaStepPayload? Compensation(WorkflowEffect effect)
    {
        // Only null means no compensation was declared. An empty or blank name is not null, so it
        // reaches the refusal below.
        if (effect.CompensationOperationName is null)
            return null;

        // PluginOp is the only effect kind treated as a plugin op here. Every other kind with
        // a compensation name is refused.
        if (effect.Kind != WorkflowEffectKind.PluginOp ||
            string.IsNullOrWhiteSpace(effect.CompensationOperationName))
        {
            return new SagaStepPayload
            {
                RefusalCode = SagaStepErrorCodes.CompensationNotDispatchable,
                RefusalReason =
                    $"Effect '{effect.Id}' is a {effect.Kind} effect with compensation " +
                    $"'{effect.CompensationOperationName}'. Only a plugin-op effect with a non-blank " +
                    "compensation operation name can be compensated; nothing was dispatched.",
            };
        }

        // The reversal reuses the forward effect's plugin and parameters. It carries no action id
        // and no suspend flag.
        return new SagaStepPayload
        {
            Kind = SagaStepKind.PluginOp,
            Plugin = effect.PluginName,
            Operation = effect.CompensationOperationName,
            Parameters = effect.Parameters,
        };
    }
}
