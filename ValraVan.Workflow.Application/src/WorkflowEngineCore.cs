namespace ValraVan.Workflow.Application;

using ValraVan.Entities.Abstractions;
using ValraVan.Saga;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;
using Dispatch.IO.Saga;

public sealed partial class WorkflowEngine
{
    private async Task<FireResult> FireTransitionAsync(WorkflowInstance @case, WorkflowDefinition definition,
        WorkflowTransition transition, Token token, EntityRef entity, EntityActor? actor,
        WorkflowOperationScope scope, FireStart start,
        CancellationToken ct, IReadOnlyDictionary<string, string>? eventContext = null)
    {
        // A resume without a ledger replays only the tail after the suspended effect; a continued
        // ledger keeps the full list so indices match the saga plan.
        var chain = start.IsResume && !start.ContinuesALedger
            ? transition.Effects.Skip(start.ResumeAfterIndex + 1).ToList()
            : transition.Effects;

        var resolved = Resolved(chain, entity, eventContext);
        var plan = WorkflowEffectPlan.Build(definition.Key, definition.Version, resolved, Bind);
        // The default correlation includes the case version and token id, so re-firing the same
        // transition after the case changes starts a distinct ledger.
        var correlationId = start.LedgerId
            ?? WorkflowSagaCorrelation.For(@case.Id, transition.Id,
                @case.Version, token.Id.Value);

        // Every step of a RESUMED fire that an earlier leg already settled. Built from the
        // transition's FULL effect list rather than the tail just executed. The suspended step is
        // left out: the earlier leg recorded only its attempt, so this leg records it with its
        // outcome.
        HashSet<string>? alreadyRecorded = start.ContinuesALedger
            ? transition.Effects.Take(start.ResumeAfterIndex)
                .Select(e => e.Id).ToHashSet(StringComparer.Ordinal)
            : null;

        var context = new SagaExecutionContext(scope, NoRuntimeParameters)
        {
            Entity = entity,
            DefinitionScope = @case.DefinitionScope,
        };

        var run = start.ContinuesALedger
            ? await _saga.ResumeAsync(correlationId, SagaStepResult.Completed(), context, ct).ConfigureAwait(false)
            : await _saga.RunAsync(correlationId, SagaPlanBuilder.Build(plan.Plan), context, ct).ConfigureAwait(false);

        // A non-continued fire passes a null set to the audit projection.
        RecordAudit(@case, token, chain, plan.DroppedEffectIds, correlationId, LedgerAudit.Project(run.Steps, alreadyRecorded!), alreadyRecorded);

        if (run.Status == SagaRunStatus.Suspended)
        {
            // A suspension without a resume token could never be resumed.
            if (string.IsNullOrWhiteSpace(run.ResumeToken))
            {
                @case.Fail(SuspendNoCorrelation);
                await _cases.SaveAsync(@case, ct).ConfigureAwait(false);
                // The case is saved as failed here, inside the fire, before the caller sees the
                // block.
                return new FireResult { Fired = false, BlockedCode = SuspendNoCorrelation };
            }
            // -1 when the suspended step is not one of this transition's effects; the timeout and
            // child case are then null.
            int effectIndex = IndexOfEffect(transition, run.SuspendedStepId);
            @case.RecordTokenSuspended(token.Id, token.Node, transition.Id, effectIndex,
                run.ResumeToken);
            var suspendEffect = effectIndex >= 0 ? transition.Effects[effectIndex] : null;
            // The expiry is taken from the fire's clock at suspension, e.g. a 24-hour timeout
            // suspended at 09:00 expires at 09:00 the next day.
            DateTimeOffset? expiresAt = suspendEffect?.SuspendTimeout is { } timeout
                ? _clock.GetUtcNow() + timeout
                : null;
            string? childCase = suspendEffect?.Kind == WorkflowEffectKind.Subprocess
                ? run.ResumeToken
                : null;
            return new FireResult
            {
                Suspend = new SuspendSignal(token.Id, effectIndex, run.ResumeToken!,
                                                correlationId, expiresAt, childCase),
            };
        }

        var landed = transition.ToNodeId;

        if (run.Status != SagaRunStatus.Completed)
        {
            var code = WorkflowEffectErrorCodes.FromLedger(run.ErrorCode) ?? EffectFailed;

            // A fault routes through the transition's on-failure target when one is authored;
            // an unrouted fault fails the case.
            if (transition.OnFailureNodeId is null)
            {
                @case.Fail(code);
                await _cases.SaveAsync(@case, ct).ConfigureAwait(false);
                return new FireResult { Fired = false, BlockedCode = code };
            }

            // Follow the exception path to its target under the SAME rules as any other
            // transition — entity status projection included.
            landed = transition.OnFailureNodeId ?? transition.ToNodeId;
        }

        // The token lands at the resolved target; its mapped status, if any, is projected.
        @case.MoveToken(token.Id, landed, transition.Id, actor);

        // Node must resolve; the landed node is looked up without a null check.
        string? mapped = definition.Node(landed).MapsToStatus;
        if (mapped is not null)
        {
            await ProjectStatusAsync(@case, transition, token.Id, mapped, entity, scope, correlationId, ct).ConfigureAwait(false);
        }

        return new FireResult { Fired = true, LandedNode = landed };
    }

    private static List<WorkflowEffect> Resolved(IReadOnlyList<WorkflowEffect> chain,
        EntityRef entity, IReadOnlyDictionary<string, string>? eventContext)
    {
        var result = new List<WorkflowEffect>(chain.Count);
        foreach (var effect in chain)
        {
            // Entity tokens are substituted first, so event-context tokens resolve over the
            // already entity-resolved values.
            var parameters = EntityTokens.Resolve(effect.Parameters, entity);
            // The originating event is available to every effect, not only the trigger.
            if (eventContext is not null)
            {
                parameters = EventContextTokens.Resolve(parameters, eventContext);
            }

            result.Add(effect with { Parameters = parameters });
        }

        return result;
    }

    private static void CompleteIfSettled(WorkflowInstance @case, WorkflowDefinition definition)
    {
        // An empty marking is not completion; the case needs at least one token, all on terminal
        // nodes.
        if (@case.Failed || @case.Completed || @case.Marking.Count == 0)
        {
            return;
        }

        foreach (var token in @case.Marking)
        {
            var node = definition.Nodes.FirstOrDefault(
                n => string.Equals(n.Id, token.Node, StringComparison.Ordinal));
            // A token on a node unknown to the definition keeps the case open.
            if (node is null || !node.Terminal)
            {
                return;
            }
        }

        @case.Complete();
    }

    // In name order, so the order a caller sees does not depend on the context's enumeration.
    private static List<string> MissingDeclaredVars(WorkflowDefinition definition,
        IReadOnlyDictionary<string, object?> context)
    {
        if (definition.Vars.Count == 0)
        {
            return [];
        }

        var supplied = ToGuardContext(context);
        return definition.Vars.Select(v => v.Name)
            .Where(name => !supplied.ContainsKey(name) && !EngineSuppliedVars.Contains(name))
            .OrderBy(name => name, StringComparer.Ordinal)
            .ToList();
    }

    private static IReadOnlyDictionary<string, object?>? WithDeclaredDefaults(
        WorkflowDefinition definition, IReadOnlyDictionary<string, object?>? context)
    {
        if (definition.Vars.Count == 0)
        {
            return context;
        }

        var merged = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (context is not null)
        {
            foreach (var (key, value) in context)
            {
                merged[key] = value;
            }
        }

        bool materialized = false;
        foreach (var declared in definition.Vars)
        {
            // A default never overrides a supplied key, even one supplied as null.
            if (declared.Default is { } seed && !merged.ContainsKey(declared.Name))
            {
                merged[declared.Name] = seed;
                materialized = true;
            }
        }

        // Returns the caller's dictionary unchanged when no default was added, so no copy is made.
        return materialized ? merged : context;
    }

    // An unresolved action yields no step kind.
    private SagaStepKind? Bind(WorkflowEffect effect)
    {
        // A null result tells the plan builder the action could not be resolved; the builder
        // reports such effects as dropped.
        var resolution = _actions.Resolve(effect.ActionId);
        return resolution is { Found: true } found
            ? found.Dispatch switch
            {
                EffectDispatch.SetField => SagaStepKind.SetField,
                EffectDispatch.Webhook => SagaStepKind.Webhook,
                _ => SagaStepKind.PluginOp,
            }
            : null;
    }

    private static void RecordAudit(WorkflowInstance @case, Token token,
        IReadOnlyList<WorkflowEffect> chain, IReadOnlyList<string> dropped,
        string ledgerId,
        IReadOnlyList<LedgerAuditRecord> audit, HashSet<string>? alreadyRecorded)
    {
        var apply = audit.Where(r => !r.IsRollback)
            .ToLookup(r => r.StepId, StringComparer.Ordinal);
        // Dropped effects are audited as applied even though no step ran for them.
        var orphaned = dropped.ToHashSet(StringComparer.Ordinal);

        foreach (var effect in chain)
        {
            if (alreadyRecorded?.Contains(effect.Id) == true)
            {
                continue; // an earlier leg of this ledger settled it
            }

            // Each step correlates to the SAME ledger that ran it.
            string stepCorrelation = WorkflowSagaCorrelation.ForStep(ledgerId, effect.Id, isCompensation: false);
            if (orphaned.Contains(effect.Id))
            {
                // A step dropped from the plan is recorded as attempted and applied, so its
                // audit rows are settled rather than left pending.
                @case.RecordEffectAttempted(token.Id, token.Node, effect.Id, effect.Kind, stepCorrelation);
                @case.RecordEffectApplied(token.Id, token.Node, effect.Id, effect.Kind, stepCorrelation);
                continue;
            }

            // ONE record per execution of the step: a step run again by a later pass
            // records its own attempt / settlement instead of accreting into the first one.
            foreach (var r in apply[effect.Id])
            {
                switch (r.Event)
                {
                    case LedgerAuditEvent.Attempted:
                        @case.RecordEffectAttempted(
                            token.Id, token.Node, effect.Id, effect.Kind,
                            stepCorrelation);
                        break;
                    case LedgerAuditEvent.Applied:
                        @case.RecordEffectApplied(
                            token.Id, token.Node, effect.Id, effect.Kind,
                            stepCorrelation);
                        break;
                    default:
                        @case.RecordEffectFailed(
                            token.Id, token.Node, effect.Id, effect.Kind,
                            stepCorrelation, WorkflowEffectErrorCodes.FromLedger(r.ErrorCode) ?? EffectFailed, r.ErrorMessage);
                        break;
                }
            }
        }

        // Compensation is correlated as `:compensate`, so it can never accrete onto a forward record.
        foreach (var r in audit)
        {
            if (!r.IsRollback)
            {
                continue;
            }
            // The compensation correlation is built from the same ledger, so each undo lines up
            // with the forward step it balances.
            string comp = WorkflowSagaCorrelation.ForStep(ledgerId, r.StepId, isCompensation: true);
            if (r.Event == LedgerAuditEvent.Compensated)
            {
                @case.RecordCompensated(r.StepId, comp);
            }
            else
            {
                @case.RecordCompensationFailed(r.StepId, comp, Reason(r));
            }
        }
    }

    private static string Reason(LedgerAuditRecord record)
    {
        string? code = WorkflowEffectErrorCodes.FromLedger(record.ErrorCode);
        // Without a known code the raw ledger message is used alone.
        return code is null ? record.ErrorMessage : $"{code}: {record.ErrorMessage}";
    }

    /// <summary>
    /// Ordinal match on effect id; returns the first match or -1.
    /// </summary>
    private static int IndexOfEffect(WorkflowTransition transition, string stepId)
    {
        for (int i = 0; i < transition.Effects.Count; i++)
        {
            if (string.Equals(transition.Effects[i].Id, stepId, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }
}
