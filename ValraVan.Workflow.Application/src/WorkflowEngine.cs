namespace ValraVan.Workflow.Application;

using System.Globalization;
using System.Text.Json;
using ValraVan.Coordination;
using ValraVan.Entities.Abstractions;
using ValraVan.Predicates;
using ValraVan.Saga;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;
using Dispatch.IO.Saga;

/// <summary>
/// Single-step marking executor: advances ONE token across ONE transition through
/// a guard → <c>ILifecycleValidationGate</c> → effect-saga →
/// status projection, then persists.
/// </summary>
/// <remarks>
/// Concurrency. The read-modify-save of a case is
/// serialized per <b>case</b> identity under key "process:exec:&lt;caseId&gt;" so two concurrent
/// gateway arrivals cannot read the same split marking and each persist their own copy (the second
/// would overwrite the first and lose a token). The lock wraps the entire advance and the entity
/// lock is taken strictly AFTER it (order: case, then entity), so no two workers can hold the two
/// in opposite order. The lock is optional dependency-injection: with no
/// <see cref="IDistributedLockManager"/> wired (the offline/CI path) <see cref="AdvanceAsync"/> proceeds
/// unlocked, identically to before.
/// </remarks>
public sealed partial class WorkflowEngine
{
    // Stable error codes.
    public const string CaseNotFound = "CASE_NOT_FOUND";
    public const string TransitionUnknown = "TRANSITION_UNKNOWN";
    public const string IllegalArc = "ILLEGAL_ARC";
    public const string GuardRejected = "GUARD_REJECTED";
    public const string ValidationBlocked = "VALIDATION_BLOCKED";
    public const string EffectFailed = "EFFECT_FAILED";

    public const string SuspendStoreUnavailable = "SUSPEND_STORE_UNAVAILABLE";
    public const string SuspendNoCorrelation = "SUSPEND_NO_CORRELATION";
    public const string TokenIsSuspended = "TOKEN_SUSPENDED";
    public const string GuardContextIncomplete = "GUARD_CONTEXT_INCOMPLETE";
    public const string SuspendInGateway = "SUSPEND_IN_GATEWAY";
    public const string GatewayLoop = "GATEWAY_LOOP";
    public const string GatewayUnsupported = "GATEWAY_UNSUPPORTED";

    /// <summary>
    /// Evaluated next step of an <c>Exclusive</c> (XOR) split: the out-transition whose guard holds wins,
    /// else the out-transition with NO guard (the default / else branch). When neither qualifies the
    /// routing stops with this code.
    /// </summary>
    public const string DecisionNoBranch = "DECISION_NO_BRANCH";

    /// <summary>
    /// The token's prior <b>plugin op</b> cannot be dispatched for compensation. A token is an
    /// activity instance and an effect is a plugin op (<c>WorkflowEffectKind.PluginOp</c>), so
    /// compensation only means "invoke another op of the same plugin". A core/graph effect carries
    /// no plugin op to compensate with: rather than silently dispatching the forward op as its own
    /// undo, that exactly-once defect is recorded (<c>RecordCompensationFailed</c>) and the
    /// operator is pointed at compensating it manually. A definition that relies on a non-plugin
    /// effect being undone must spell that <c>undo</c> out as its own plugin-op effect.
    /// </summary>
    public const string CompensationNotDispatchable = "COMPENSATION_NOT_DISPATCHABLE";

    /// <summary>
    /// The id the engine gives the status projection effect, and the key its ledger
    /// correlation is derived from. Namespaced so it cannot collide with an authored effect id.
    /// </summary>
    internal const string StatusEffectId = "__status__";

    // Declared vars the engine ALWAYS supplies regardless of their declared
    // default — these report an OUTCOME, they are not data the definition must supply.
    private static readonly HashSet<string> EngineSuppliedVars = new(StringComparer.Ordinal)
    {
        ApprovalOutcomeVar,
        SubprocessOutcomeVar,
    };

    // A token-scoped wait's only exits. The engine supplies the outcome for these
    // at runtime rather than requiring the definition to author them as case-start input.
    public const string ApprovalOutcomeVar = "approvalOutcome";
    public const string SubprocessOutcomeVar = "subprocessOutcome";

    /// <summary>
    /// A worker waits at most ten seconds for the case lock; the two-minute expiry bounds how long
    /// a crashed holder can keep the case blocked.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan LockExpiry = TimeSpan.FromMinutes(2);

    // The saga context is always built with an empty runtime-parameter map.
    private static readonly Dictionary<string, string> NoRuntimeParameters =
        new(StringComparer.Ordinal);

    private readonly IWorkflowInstanceRepository _cases;
    private readonly WorkflowEffectExecutor _effects;
    private readonly IEffectActionResolver _actions;
    private readonly ISagaStepRunner<ValraVan.Saga.InterpretedSagaState, ValraVan.Saga.SagaExecutionContext> _saga;
    private readonly NRecoPredicateCore _predicates;
    private readonly ILifecycleValidationGate? _gate;
    private readonly IDistributedLockManager? _locks;
    private readonly ISuspensionStore? _suspensions;
    private readonly TimeProvider _clock;

    public WorkflowEngine(
        IWorkflowInstanceRepository cases, WorkflowEffectExecutor effects,
        IEffectActionResolver actions, ISagaStepRunner<ValraVan.Saga.InterpretedSagaState, ValraVan.Saga.SagaExecutionContext> saga,
        NRecoPredicateCore predicates, ILifecycleValidationGate? gate = null,
        IDistributedLockManager? locks = null,
        ISuspensionStore? suspensions = null,
        TimeProvider? clock = null)
    {
        _cases = cases; _effects = effects; _actions = actions; _saga = saga;
        _predicates = predicates; _gate = gate; _locks = locks;
        _suspensions = suspensions; _clock = clock ?? TimeProvider.System;
    }

    public async Task<WorkflowAdvanceResult> AdvanceAsync(
        string caseId, WorkflowDefinition definition, string transitionId,
        EntityRef entity, EntityActor? actor, WorkflowOperationScope scope,
        IReadOnlyDictionary<string, object?> context,
        IReadOnlyDictionary<string, string>? eventContext = null,
        CancellationToken ct = default)
    {
        // The per-case execution lock serializes the case's
        // read-modify-save. Taken OUTSIDE and BEFORE any entity lock acquired downstream so the order
        // is always case → entity. Absent a lock manager the advance runs unlocked.
        if (_locks is null)
        {
            return await AdvanceInnerAsync(caseId, definition, transitionId, entity, actor,
                scope, context, eventContext, ct).ConfigureAwait(false);
        }

        // Same key shape as the resume path, so an advance and a resume of one case exclude each
        // other.
        string key = $"process:exec:{caseId}";
        var inner = await _locks.ExecuteWithLockAsync(
            key,
            token => AdvanceInnerAsync(caseId, definition, transitionId, entity, actor,
                scope, context, eventContext, token),
            LockTimeout, LockExpiry, ct).ConfigureAwait(false);

        return inner;
    }

    private async Task<WorkflowAdvanceResult> AdvanceInnerAsync(
        string caseId, WorkflowDefinition definition, string transitionId,
        EntityRef entity, EntityActor? actor, WorkflowOperationScope scope,
        IReadOnlyDictionary<string, object?> context,
        IReadOnlyDictionary<string, string>? eventContextArg,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var @case = await _cases.LoadAsync(caseId, ct).ConfigureAwait(false);
        if (@case is null)
        {
            return WorkflowAdvanceResult.Blocked(CaseNotFound);
        }

        // An advance without an explicit event context falls back to the one the case
        // was started with, when its start input carries one.
        IReadOnlyDictionary<string, string>? eventContext = eventContextArg
                                                  ?? (@case.StartInput.ContainsKey("__eventcontext__")
                                                      ? @case.StartInput : null);

        // Defaults are merged before the missing-variable check, so a declared var with a default
        // never counts as missing.
        context = WithDeclaredDefaults(definition, context);

        // A declared var this advance's context never supplied is a blocking outcome,
        // not a value to guess. A guard predicate comparing a variable it never bound would
        // otherwise throw, which the engine would report as GUARD_REJECTED, indistinguishable
        // from a real policy denial. Checked before the token is looked up, since an unsupplied
        // variable is a defect of the start, not of any particular advance.
        var missing = MissingDeclaredVars(definition, context);
        if (missing is { Count: > 0 })
        {
            return WorkflowAdvanceResult.Blocked(GuardContextIncomplete, missing);
        }

        var transition = definition.Transitions.FirstOrDefault(
            t => string.Equals(t.Id, transitionId, StringComparison.Ordinal));
        if (transition is null)
        {
            return WorkflowAdvanceResult.Blocked(TransitionUnknown);
        }

        // The first token parked at the transition's source node is the one moved; with several
        // tokens on that node, which one moves depends on marking order.
        var token = @case.Marking.FirstOrDefault(
            t => string.Equals(t.Node, transition.FromNodeId, StringComparison.Ordinal));
        if (token is null)
        {
            return WorkflowAdvanceResult.Blocked(IllegalArc);
        }

        // Resuming is a separate operation keyed by the REQUEST, never the
        // effect ID. Moving a suspended token would orphan the waiting human instead.
        if (@case.SuspensionFor(token.Id) is not null)
        {
            return WorkflowAdvanceResult.Blocked(TokenIsSuspended);
        }

        // Guard (NRECO predicate) over the same allowlisted context the server assembles.
        // A poison guard is never silently false.
        if (!string.IsNullOrWhiteSpace(transition.Guard))
        {
            try
            {
                // Any exception from the predicate, including an unbound or mistyped variable, is
                // reported as a guard rejection rather than escaping the advance.
                bool pass = _predicates.EvaluateBool(transition.Guard!, ToGuardContext(context), PredicateEvalOptions.Guard);
                if (!pass)
                {
                    return WorkflowAdvanceResult.Blocked(GuardRejected);
                }
            }
            catch (Exception)
            {
                return WorkflowAdvanceResult.Blocked(GuardRejected);
            }
        }

        // Lifecycle validation gate (permission/policy seam).
        if (_gate is not null)
        {
            // Runs only after the guard passed, so a guard-rejected advance never reaches the
            // gate.
            var violations = await _gate.BlockingViolationsAsync(entity, transition.Name, transition.ToNodeId, ct).ConfigureAwait(false);
            if (violations.Count > 0)
            {
                return WorkflowAdvanceResult.Blocked(ValidationBlocked, violations);
            }
        }

        var fromNode = token.Node;
        // The source node is captured before the fire, since the fire moves the token and its Node
        // no longer reports where it started.
        var fire = await FireTransitionAsync(@case, definition, transition, token, entity, actor, scope, FireStart.Fresh, ct, eventContext).ConfigureAwait(false);
        if (fire.BlockedCode is not null)
        {
            return WorkflowAdvanceResult.Blocked(fire.BlockedCode);
        }
        // A wait is a successful outcome, and deliberately not a fault. The token
        // stops here with its resume envelope recorded; the case is saved in this shape and left
        // resumable. The downstream effect has not run.
        if (fire.Suspend is { } suspend)
        {
            if (_suspensions is null)
            {
                return WorkflowAdvanceResult.Blocked(SuspendStoreUnavailable);
            }
            // With no explicit actor, one is built from the scope's tenant, user and email, so a
            // resume always has an actor to move the token as.
            var envelope = new ResumeEnvelope(entity, actor ?? new EntityActor(scope.TenantId, scope.UserId, scope.Email),
                                              scope, context, definition, eventContext);
            await _suspensions.SaveAsync(new SuspensionRecord(
                suspend.RequestId, caseId, transition.Id, suspend.EffectIndex, suspend.Token,
                envelope, suspend.LedgerId, suspend.ExpiresAt, suspend.ChildCaseId), ct).ConfigureAwait(false);
            // The suspension record is saved before the case, so a saved suspended token always
            // has a record to resume it by.
            await _cases.SaveAsync(@case, ct).ConfigureAwait(false);
            return WorkflowAdvanceResult.Suspended(suspend.RequestId);
        }

        var settle = await RouteThroughGatewaysAsync(@case, definition, entity, actor, scope, context, ct, eventContext).ConfigureAwait(false);
        if (settle.BlockedCode is not null)
        {
            return WorkflowAdvanceResult.Blocked(settle.BlockedCode);
        }

        CompleteIfSettled(@case, definition);
        await _cases.SaveAsync(@case, ct).ConfigureAwait(false);
        // A fault routed to an on-failure node reports that node here, not the authored target.
        return WorkflowAdvanceResult.Ok(fromNode, fire.LandedNode ?? transition.ToNodeId);
    }

    /// <summary>Outcome of firing one transition or of routing through gateways.</summary>
    /// <param name="Fired">Whether the token moved.</param>
    /// <param name="BlockedCode">The stable error code that stopped the fire, if any.</param>
    /// <param name="Suspend">The wait the fire stopped at, if any.</param>
    /// <param name="LandedNode">
    /// The marking position the token settled at, so callers that step onward report that
    /// position instead of the authored target. Null where nothing was fired.
    /// </param>
    private readonly record struct FireResult(
        bool Fired, string? BlockedCode, SuspendSignal? Suspend = null, string? LandedNode = null);

    /// <summary>
    /// ChildCaseId is set only when the wait is a subprocess effect; RequestId is the saga's resume
    /// token.
    /// </summary>
    private readonly record struct SuspendSignal(
        TokenId Token, int EffectIndex, string RequestId, string LedgerId,
        DateTimeOffset? ExpiresAt, string? ChildCaseId);

    private readonly record struct FireStart(string? LedgerId, int ResumeAfterIndex)
    {
        /// <summary>
        /// Index -1 means "not a resume": IsResume is false and no effect is skipped.
        /// </summary>
        public static FireStart Fresh => new(null, -1);

        /// <summary>
        /// Continue resumes the saga ledger that suspended; effects before the suspended index
        /// count as already audited.
        /// </summary>
        public static FireStart Continue(string ledgerId, int suspendedAt) => new(ledgerId, suspendedAt);

        /// <summary>
        /// Remainder starts a new ledger over only the effects after the suspended index, e.g.
        /// index 1 of four effects runs effects 2 and 3.
        /// </summary>
        public static FireStart Remainder(int suspendedAt) => new(null, suspendedAt);

        public bool IsResume => ResumeAfterIndex >= 0;

        public bool ContinuesALedger => LedgerId is not null;
    }

    private async Task ProjectStatusAsync(WorkflowInstance @case, WorkflowTransition transition,
        TokenId tokenId, string status, EntityRef entity, WorkflowOperationScope scope, string ledgerId,
        CancellationToken ct)
    {
        // One status correlation per ledger, so a retried projection on the same ledger reuses the
        // same id.
        var correlationId = WorkflowSagaCorrelation.ForStep(ledgerId, StatusEffectId,
                isCompensation: false);
        var statusEffect = new WorkflowEffect(
            StatusEffectId, WorkflowEffectKind.StatusProjection, string.Empty, StatusEffectId,
            new Dictionary<string, string>(), null, default(WorkflowOrphanPolicy),
            "core:__status", false, false, null);

        // Attempted is recorded before the call, so a throw during execution leaves an attempted
        // row with no settlement.
        @case.RecordEffectAttempted(tokenId, transition.ToNodeId, StatusEffectId, WorkflowEffectKind.StatusProjection,
            correlationId);
        var outcome = await _effects.ExecuteAsync(statusEffect, entity, null, status, scope, correlationId, ct).ConfigureAwait(false);
        if (outcome.Success)
        {
            @case.RecordEffectApplied(tokenId, transition.ToNodeId, StatusEffectId, WorkflowEffectKind.StatusProjection,
                correlationId);
        }
        else
        {
            @case.RecordEffectFailed(tokenId, transition.ToNodeId, StatusEffectId, WorkflowEffectKind.StatusProjection,
                correlationId, outcome.ErrorCode ?? EffectFailed, outcome.ErrorMessage);
        }
    }

    // GATEWAY TRAVERSAL. Gateways are modelled on the MARKING rather
    // than inside the conductor: a parallel-split node parks N tokens (one
    // per branch), a concurrent join node parks a token that waits for its
    // branch-mates, and an exclusive decision node fires exactly one of its
    // out-transitions. Traversal is therefore a loop — find a gateway token
    // that is ready, route it, then look again.
    private async Task<FireResult> RouteThroughGatewaysAsync(
        WorkflowInstance @case,
        WorkflowDefinition definition,
        EntityRef entity,
        EntityActor? actor,
        WorkflowOperationScope scope,
        IReadOnlyDictionary<string, object?> context,
        CancellationToken ct,
        IReadOnlyDictionary<string, string>? eventContext = null)
    {
        // Counts routing passes, not fired transitions; the cap stops a definition whose gateways
        // route tokens in a cycle.
        int iterations = 0;

        while (true)
        {
            var arrived = @case.Marking.FirstOrDefault(t =>
            {
                var at = definition.Node(t.Node);
                if (!at.IsGateway)
                {
                    return false;
                }
                // A join token is picked only once it is ready; split and decision tokens are
                // picked as soon as they arrive.
                return at.Gateway!.Type != GatewayType.Join || JoinIsReady(@case, definition, t);
            });
            if (arrived is null)
            {
                // No ready gateway token remains: routing has settled. Tokens waiting at an
                // unready join stay parked.
                return new FireResult(true, null);
            }

            // 10,000 passes without settling is reported as a loop instead of spinning forever.
            if (++iterations > 10000)
            {
                return new FireResult(false, GatewayLoop);
            }

            var node = definition.Node(arrived.Node);
            var gateway = node.Gateway
                ?? throw new InvalidOperationException($"Gateway node '{node.Id}' has no gateway config.");

            switch (gateway.Type)
            {
                case GatewayType.Fork:
                    // Split into one token per out-transition target.
                    var targets = definition.Transitions
                        .Where(t => string.Equals(t.FromNodeId, node.Id, StringComparison.Ordinal))
                        .Select(t => t.ToNodeId)
                        .ToList();
                    // Each branch gets its own token; the fork label derived from the arriving
                    // token's id, e.g. "fork:7", marks the split.
                    @case.SplitToken(
                        arrived.Id,
                        targets,
                        node.Id,
                        string.Create(CultureInfo.InvariantCulture, $"fork:{arrived.Id.Value}"));
                    // A split fires no transition itself, so the new branch tokens sit on ordinary
                    // nodes until something advances them, or on further gateways picked up next
                    // pass.
                    continue;

                case GatewayType.Join:
                    var joinScope = arrived.Scope;
                    var retained = @case.Marking
                        .Where(t => t.Scope.Equals(joinScope)
                                    && string.Equals(t.Node, node.Id, StringComparison.Ordinal))
                        .ToList();

                    // And without a recorded branch count takes all tokens waiting here; Quorum
                    // with no threshold is a definition defect and throws.
                    int required = gateway.JoinPolicy switch
                    {
                        JoinPolicy.All => @case.ExpectedBranchCount(joinScope) ?? retained.Count,
                        JoinPolicy.OneOf => 1,
                        JoinPolicy.Quorum => gateway.Threshold
                            ?? throw new InvalidOperationException(
                                $"Quorum join '{node.Id}' has no Threshold."),
                        _ => throw new InvalidOperationException(
                            $"Unknown join policy on '{node.Id}'."),
                    };

                    // Only the first required tokens are consumed; with Quorum 2 and three
                    // arrivals, the third is treated as a loser.
                    var consumed = retained.Take(required).Select(t => t.Id).ToList();
                    var consumedSet = consumed.ToHashSet();

                    // Cancel the still-active branches *within this join's scope* that the join
                    // did not consume, compensating their work first where the gateway asks for it.
                    var losers = @case.Marking
                        .Where(t => t.Scope.StartsWith(joinScope) && !consumedSet.Contains(t.Id))
                        .ToList();
                    foreach (var loser in losers)
                    {
                        if (gateway.CancelPolicy == CancelPolicy.Compensate)
                        {
                            // Compensation runs before the cancel so the loser's applied effects
                            // are still listed for it.
                            await CompensateCancelledTokenAsync(@case, definition, loser.Id, entity, scope, ct).ConfigureAwait(false);
                        }
                        @case.CancelToken(loser.Id, $"join:{node.Id}:{gateway.JoinPolicy}");
                    }

                    // The merged token leaves the join one scope level out, matching the scope
                    // before the split.
                    var survivorId = @case.JoinTokens(consumed, node.Id, joinScope.Pop());

                    // Single throws unless the join has exactly one out-transition.
                    var outTransition = definition.Transitions.Single(
                        t => string.Equals(t.FromNodeId, node.Id, StringComparison.Ordinal));
                    var survivor = @case.Marking.Single(t => t.Id == survivorId);
                    FireResult fire = await FireTransitionAsync(@case, definition, outTransition, survivor, entity, actor, scope, FireStart.Fresh, ct, eventContext).ConfigureAwait(false);
                    if (fire.Suspend is not null)
                    {
                        // A wait reached while routing is not resumable from here, so it is
                        // reported as blocking rather than suspended.
                        return new FireResult(false, SuspendInGateway);
                    }
                    if (fire.BlockedCode is not null)
                    {
                        return fire;
                    }
                    continue;

                case GatewayType.Decision:
                    // XOR: exactly ONE out-transition fires. Guards are evaluated IN AUTHORED ORDER and the
                    // first that holds fires; the out-transition with NO guard is
                    // the default (else) branch and is held in reserve — it fires only when no guard holds.
                    var outs = definition.Transitions
                        .Where(t => string.Equals(t.FromNodeId, node.Id, StringComparison.Ordinal))
                        .ToList();
                    // Decision guards also see the outcome of the wait this token came back from,
                    // e.g. approvalOutcome = "denied".
                    var decisionContext = ToGuardContext(context, @case, arrived.Id);

                    WorkflowTransition? chosen = null;
                    WorkflowTransition? fallback = null;
                    foreach (var outTx in outs)
                    {
                        if (string.IsNullOrWhiteSpace(outTx.Guard))
                        {
                            // Only the first unguarded out-transition is kept; later unguarded
                            // ones never fire.
                            fallback ??= outTx; // unguarded = else branch; first one wins
                            continue;
                        }

                        bool passed;
                        try
                        {
                            passed = _predicates.EvaluateBool(
                                outTx.Guard!, decisionContext, PredicateEvalOptions.Guard);
                        }
                        catch (Exception)
                        {
                            // Unlike the advance guard, a throwing decision guard lets the next
                            // branch or the default win rather than blocking.
                            passed = false; // a poison guard is "does not pass", never a fault
                        }
                        if (passed)
                        {
                            chosen = outTx;
                            break;
                        }
                    }

                    chosen ??= fallback;
                    if (chosen is null)
                    {
                        return new FireResult(false, DecisionNoBranch);
                    }

                    var chosenFire = await FireTransitionAsync(@case, definition, chosen, arrived, entity, actor, scope, FireStart.Fresh, ct, eventContext).ConfigureAwait(false);
                    if (chosenFire.Suspend is not null)
                    {
                        return new FireResult(false, SuspendInGateway);
                    }
                    if (chosenFire.BlockedCode is not null)
                    {
                        return chosenFire;
                    }
                    // Breaks the switch, not the loop, so the next pass looks for further ready
                    // gateway tokens.
                    break;

                default:
                    return new FireResult(false, GatewayUnsupported);
            }
        }
    }

    // ONE satisfaction rule for a join: the tokens parked at the join in the same scope
    // are counted against what the join policy requires.
    private static bool JoinIsReady(WorkflowInstance @case, WorkflowDefinition definition, Token joinToken)
    {
        // Called only for tokens on a gateway node, so the Gateway config is present.
        var joinNode = definition.Node(joinToken.Node).Gateway;
        var branchScope = joinToken.Scope;
        var marking = @case.Marking.Count(
            t => t.Scope.Equals(branchScope)
                 && string.Equals(t.Node, joinToken.Node, StringComparison.Ordinal));

        // The And count here takes every token in the scope, at any node; the routing step counts
        // only those at the join. The two agree only when all branch-mates have arrived.
        int required = joinNode!.JoinPolicy switch
        {
            // ExpectedBranchCount is a credited high-water; absent one, every token in the
            // branch scope is expected.
            JoinPolicy.All => @case.ExpectedBranchCount(branchScope)
                ?? @case.Marking.Count(t => t.Scope.Equals(branchScope)),
            // A first-wins join: the FIRST arrival fires.
            JoinPolicy.OneOf => 1,
            JoinPolicy.Quorum => joinNode.Threshold ?? int.MaxValue,
            _ => int.MaxValue,
        };

        // `>=`, never `==`: the high-water can rise above the tokens currently waiting.
        return marking >= required;
    }

    // Unwinding a cancelled branch, in the order opposite to how
    // it was applied.
    private async Task CompensateCancelledTokenAsync(
        WorkflowInstance @case,
        WorkflowDefinition definition,
        TokenId tokenId,
        EntityRef entity,
        WorkflowOperationScope scope,
        CancellationToken ct)
    {
        var applied = @case.AppliedEffectsFor(tokenId);
        // Walked newest to oldest so later effects are undone before the earlier ones they may
        // build on.
        for (int i = applied.Count - 1; i >= 0; i--)
        {
            var (node, effectId, _) = applied[i];
            var effect = definition.Transitions
                .Where(t => string.Equals(t.FromNodeId, node, StringComparison.Ordinal))
                .SelectMany(t => t.Effects)
                .FirstOrDefault(e => string.Equals(e.Id, effectId, StringComparison.Ordinal));
            // An applied effect no longer in the definition is skipped silently.
            if (effect is null)
            {
                continue;
            }

            // The correlation is keyed by the cancelled token, so compensating the same effect on
            // two different tokens gives distinct ids.
            var correlationId = CorrelationId(@case.Id, $"cancel:{tokenId.Value}", $"{effect.Id}:compensate");
            await CompensateOneAsync(@case, effect, entity, correlationId, scope, ct).ConfigureAwait(false);
        }
    }

    // Undo ONE applied effect and record the balancing result. Only a plugin-op effect
    // dispatches its compensation, as another operation of the same plugin; any other
    // compensation is RECORDED as failed, which keeps the partial history visible for the operator.
    private async Task CompensateOneAsync(
        WorkflowInstance @case,
        WorkflowEffect effect,
        EntityRef entity,
        string correlationId,
        WorkflowOperationScope scope,
        CancellationToken ct)
    {
        // Null means nothing authored; a blank name is different and falls through to the
        // not-dispatchable record below.
        if (effect.CompensationOperationName is null)
        {
            return; // forward effect with no authored compensation — nothing to undo
        }

        if (effect.Kind != WorkflowEffectKind.PluginOp || string.IsNullOrWhiteSpace(effect.CompensationOperationName))
        {
            @case.RecordCompensationFailed(effect.Id, correlationId,
                $"{CompensationNotDispatchable}: effect '{effect.Id}' is a {effect.Kind} effect with "
                + $"compensation '{effect.CompensationOperationName}'. Only a plugin-op effect with a "
                + "non-blank compensation operation name can be compensated; nothing was dispatched.");
            return;
        }

        // The compensation runs as the same effect with its operation swapped, and with no
        // compensation of its own so it cannot chain into another undo.
        var compensation = effect with
        {
            OperationName = effect.CompensationOperationName,
            CompensationOperationName = null,
        };
        var outcome = await _effects.ExecuteAsync(compensation, entity, correlationId, null, scope, correlationId, ct).ConfigureAwait(false);
        if (outcome.Success)
        {
            @case.RecordCompensated(effect.Id, correlationId);
        }
        else
        {
            @case.RecordCompensationFailed(effect.Id, correlationId, outcome.ErrorMessage);
        }
    }

    private static Dictionary<string, object?> ToGuardContext(IReadOnlyDictionary<string, object?>? ctx)
    {
        if (ctx is not null)
        {
            return ctx.ToDictionary(
                kv => kv.Key,
                kv => (object?)Unwrap(kv.Value),
                StringComparer.Ordinal);
        }

        return new Dictionary<string, object?>(StringComparer.Ordinal);
    }

    private static object? Unwrap(object? value) => value switch
    {
        JsonElement je => je.ValueKind switch
        {
            JsonValueKind.String => je.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null or JsonValueKind.Undefined => null,
            JsonValueKind.Number => je.TryGetInt64(out var l) ? (object)l : je.GetDouble(),
            _ => je, // objects/arrays kept as JsonElement; predicates here are scalar
        },
        _ => value,
    };

    public async Task<WorkflowAdvanceResult> ResumeAsync(
        string requestId, ResumeDecision decision,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        if (_suspensions is null)
        {
            return WorkflowAdvanceResult.Blocked(SuspendStoreUnavailable);
        }
        var record = await _suspensions.GetAsync(requestId, ct).ConfigureAwait(false);
        if (record is null)
        {
            // An unknown or already consumed request id reports CASE_NOT_FOUND, the same code as a
            // missing case.
            return WorkflowAdvanceResult.Blocked(CaseNotFound);
        }
        if (_locks is null)
        {
            return await ResumeInnerAsync(record, decision, ct).ConfigureAwait(false);
        }

        // The lock is keyed by the case from the stored record, so it is the same lock an advance
        // of that case takes.
        var resumeKey = $"process:exec:{record.WorkflowId}";
        var resumeInner = await _locks.ExecuteWithLockAsync(
            resumeKey, lockCt => ResumeInnerAsync(record, decision, lockCt),
            LockTimeout, LockExpiry, ct).ConfigureAwait(false);
        return resumeInner;
    }

    private async Task<WorkflowAdvanceResult> ResumeInnerAsync(SuspensionRecord record,
        ResumeDecision decision, CancellationToken ct)
    {
        var @case = await _cases.LoadAsync(record.WorkflowId, ct).ConfigureAwait(false);
        if (@case is null)
        {
            // The case went away while it waited. Reap the record rather than
            // leaving it to expire on its own.
            await _suspensions!.DeleteAsync(record.RequestId, ct).ConfigureAwait(false);
            return WorkflowAdvanceResult.Blocked(CaseNotFound);
        }
        // A record whose token was moved, cancelled or re-suspended under another request is stale
        // and is reaped.
        var suspension = @case.SuspensionFor(record.TokenId);
        var token = @case.Marking.FirstOrDefault(t => t.Id == record.TokenId);
        if (suspension is null || token is null
            || !string.Equals(suspension.RequestId, record.RequestId, StringComparison.Ordinal))
        {
            await _suspensions!.DeleteAsync(record.RequestId, ct).ConfigureAwait(false);
            return WorkflowAdvanceResult.Blocked(CaseNotFound);
        }

        var definition = record.Envelope.Definition;
        var transition = definition.Transitions.FirstOrDefault(
            t => string.Equals(t.Id, record.TransitionId, StringComparison.Ordinal));
        if (transition is null)
        {
            // The record is kept here, so a later resume with a matching definition can still use
            // it.
            return WorkflowAdvanceResult.Blocked(TransitionUnknown);
        }

        var env = record.Envelope;
        // The resume uses the definition and context frozen into the envelope at suspension time,
        // not any current one.
        var guardContext = WithDeclaredDefaults(definition, env.GuardContext);

        // The outcome is recorded before the move so the decision gateway later reads it as
        // approvalOutcome or subprocessOutcome.
        @case.RecordTokenResumed(token.Id, token.Node, decision,
            record.IsSubprocess ? ResumeWaitKind.Subprocess : ResumeWaitKind.Approval);
        var fromNode = token.Node;

        if (decision is not ResumeDecision.Approved)
        {
            // Denial and expiry take the transition's target directly; its effects do not run.
            @case.MoveToken(token.Id, transition.ToNodeId, transition.Id, env.Actor);
            var mapped = definition.Node(transition.ToNodeId).MapsToStatus;
            if (mapped is not null)
            {
                await ProjectStatusAsync(@case, transition, token.Id, mapped, env.Entity,
                    env.Scope, record.SagaCorrelationId
                        ?? WorkflowSagaCorrelation.For(@case.Id, transition.Id, @case.Version,
                            token.Id.Value),
                    ct).ConfigureAwait(false);
            }
            var settled = await RouteThroughGatewaysAsync(@case, definition, env.Entity, env.Actor,
                                                          env.Scope, guardContext!, ct, env.EventContext ?? EventContextOf(@case)).ConfigureAwait(false);
            if (settled.BlockedCode is not null)
            {
                return WorkflowAdvanceResult.Blocked(settled.BlockedCode);
            }
            CompleteIfSettled(@case, definition);
            await _cases.SaveAsync(@case, ct).ConfigureAwait(false);
            await _suspensions!.DeleteAsync(record.RequestId, ct).ConfigureAwait(false);
            return WorkflowAdvanceResult.Ok(fromNode, transition.ToNodeId);
        }

        // APPROVED — the suspended step re-DISPATCHES. Suspension is pause-not-rollback.
        var fire = await FireTransitionAsync(@case, definition, transition, token, env.Entity, env.Actor,
            env.Scope, record.SagaCorrelationId is { } approvedCorr
                ? FireStart.Continue(approvedCorr, record.EffectIndex)
                : FireStart.Remainder(record.EffectIndex),
            ct, env.EventContext ?? EventContextOf(@case)).ConfigureAwait(false);
        if (fire.BlockedCode is not null)
        {
            // A blocked resume consumes the request; the case state left by the fire decides what
            // happens next.
            await _suspensions!.DeleteAsync(record.RequestId, ct).ConfigureAwait(false);
            return WorkflowAdvanceResult.Blocked(fire.BlockedCode);
        }
        if (fire.Suspend is { } suspendAgain)
        {
            // The fire stopped at another wait: a fresh record replaces the one just resumed.
            var envelope = new ResumeEnvelope(env.Entity, env.Actor,
                env.Scope, env.GuardContext, definition, env.EventContext ?? EventContextOf(@case));
            await _suspensions!.SaveAsync(new SuspensionRecord(
                suspendAgain.RequestId, record.WorkflowId, transition.Id,
                suspendAgain.EffectIndex, suspendAgain.Token, envelope, suspendAgain.LedgerId,
                suspendAgain.ExpiresAt, suspendAgain.ChildCaseId), ct).ConfigureAwait(false);
            // The new record is saved before the old one is deleted, so the token is never left
            // with no record.
            await _cases.SaveAsync(@case, ct).ConfigureAwait(false);
            await _suspensions.DeleteAsync(record.RequestId, ct).ConfigureAwait(false);
            return WorkflowAdvanceResult.Suspended(suspendAgain.RequestId);
        }

        var settle = await RouteThroughGatewaysAsync(@case, definition, env.Entity, env.Actor,
                                                     env.Scope, guardContext!, ct, env.EventContext ?? EventContextOf(@case)).ConfigureAwait(false);
        if (settle.BlockedCode is not null)
        {
            // The suspension record is kept when routing blocks, and the case is not saved.
            return WorkflowAdvanceResult.Blocked(settle.BlockedCode);
        }
        CompleteIfSettled(@case, definition);
        await _cases.SaveAsync(@case, ct).ConfigureAwait(false);
        await _suspensions!.DeleteAsync(record.RequestId, ct).ConfigureAwait(false);

        // Report where the token actually landed.
        return WorkflowAdvanceResult.Ok(fromNode, fire.LandedNode ?? transition.ToNodeId);
    }

    // The guard context PLUS the token's reported resume OUTCOME, bound to the
    // engine-supplied outcome variable of the wait it came back from.
    private static Dictionary<string, object?> ToGuardContext(
        IReadOnlyDictionary<string, object?>? ctx,
        WorkflowInstance @case, TokenId tokenId)
    {
        var guard = ToGuardContext(ctx);
        var outcome = @case.ResumeOutcomeFor(tokenId);
        // A token with no recorded resume gets the plain context, so neither outcome variable is
        // bound.
        if (outcome is not { } resumed)
        {
            return guard;
        }

        var (decision, kind) = resumed;
        string? word = decision switch
        {
            ResumeDecision.Approved => "approved",
            ResumeDecision.Denied => "denied",
            ResumeDecision.Expired => "expired",
            _ => null,
        };
        // Decisions other than the three known ones bind nothing.
        if (word is null)
        {
            return guard;
        }

        switch (kind)
        {
            case ResumeWaitKind.Approval:
                guard[ApprovalOutcomeVar] = word;
                break;
            case ResumeWaitKind.Subprocess:
                guard[SubprocessOutcomeVar] = word;
                break;
        }
        return guard;
    }

    private static IReadOnlyDictionary<string, string>? EventContextOf(WorkflowInstance @case)
    {
        if (!@case.StartInput.ContainsKey("__eventcontext__"))
        {
            return null;
        }

        // The whole start input is returned as the event context, not just the marker key.
        return @case.StartInput;
    }

    private static string CorrelationId(string caseId, string transitionId, string effectId)
        => string.Create(CultureInfo.InvariantCulture, $"process:{caseId}:{transitionId}:{effectId}");
}
