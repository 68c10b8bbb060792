using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using ValraVan.Storage.Abstractions;
using Microsoft.Extensions.Logging;

namespace ValraVan.Lifecycle.WorkflowBridge;

/// <summary>
/// Case-backed <see cref="ILifecycleEnginePort"/>. Fires a transition by advancing a
/// <see cref="WorkflowInstance"/> "case" (<see cref="WorkflowEngine"/>) keyed on
/// the entity. The case marking is the authoritative state; the entity column is
/// the read-optimised projection and is re-projected from the marking when the
/// two disagree.
///
/// A re-fired transition whose target the entity already rests at succeeds
/// (IS_AT_TARGET semantics).
///
/// A new case is committed BEFORE its first advance (create-then-advance); a
/// concurrent creation of the same case is tolerated.
/// </summary>
public sealed class WorkflowBackedLifecycleEngine : ILifecycleEnginePort
{
    private readonly WorkflowEngine _engine;
    private readonly IWorkflowInstanceRepository _cases;
    private readonly IEntityLifecycleAdapterRegistry _adapters;
    private readonly ILogger<WorkflowBackedLifecycleEngine>? _logger;

    public WorkflowBackedLifecycleEngine(
        WorkflowEngine engine,
        IWorkflowInstanceRepository cases,
        IEntityLifecycleAdapterRegistry adapters,
        ILogger<WorkflowBackedLifecycleEngine>? logger = null)
    {
        _engine   = engine;
        _cases    = cases;
        _adapters = adapters;
        _logger   = logger;
    }

    public async Task<TransitionResult> FireAsync(
        LifecycleScheme scheme,
        EntityRef entity,
        LifecycleActor actor,
        string transitionName,
        IReadOnlyDictionary<string, object> context,
        IReadOnlyDictionary<string, object> formInput,
        IReadOnlyDictionary<string, string>? eventContext = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(scheme);
        ArgumentNullException.ThrowIfNull(entity);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(transitionName);

        // Forms are unsupported on the case engine: a supplied formInput is
        // unconditionally invalid. Checked first, so such a request never touches
        // the adapter.
        if (formInput is { Count: > 0 })
        {
            return TransitionResult.Fail(fromStateId: null, toStateId: "",
                errorCode: "lifecycle_form_invalid",
                detail: "Transition forms are not yet supported on the case engine.");
        }

        if (!_adapters.TryResolve(scheme.AdapterKey, out var adapter))
        {
            return TransitionResult.Fail(fromStateId: null, toStateId: "",
                errorCode: "lifecycle_adapter_not_found",
                detail: $"No lifecycle adapter registered for '{scheme.AdapterKey}'.");
        }

        // A null column status is read as the scheme's initial state, so an entity that has never
        // been moved starts from InitialStateId.
        var columnStatus = await adapter.ReadStateAsync(entity, ct).ConfigureAwait(false)
            ?? scheme.InitialStateId;

        var definition = LifecycleSchemeToWorkflowDefinition.Convert(scheme);
        // The case id is derived from tenant, scheme and entity, so every fire for the same entity
        // under the same scheme addresses one case; for example tenant "t1", scheme "s1", entity
        // "42" gives "case:t1:s1:42".
        var id = WorkflowId(entity.TenantId, scheme.SchemeId, entity.EntityId);

        var existing = await _cases.LoadAsync(id, ct).ConfigureAwait(false);
        // When a case exists its marking wins over the column, and the column may be rewritten
        // here even if the fire is later refused.
        var caseState = existing is not null
            ? await ReconcileColumnToMarkingAsync(existing, definition, adapter, entity, columnStatus, ct)
                .ConfigureAwait(false)
            : columnStatus;

        // Transition names are matched ordinally, so differently cased names are distinct
        // transitions.
        var transition = scheme.OutgoingFrom(caseState)
            .FirstOrDefault(t => string.Equals(t.Name, transitionName, StringComparison.Ordinal));
        if (transition is null)
        {
            // At-target by transition name is success (idempotent re-fire).
            if (IsAtTarget(scheme, transitionName, caseState))
                return TransitionResult.Ok(caseState, caseState);

            return TransitionResult.Fail(caseState, toStateId: "",
                errorCode: "lifecycle_illegal_transition",
                detail: $"'{transitionName}' is not a legal transition from state '{caseState}'.");
        }

        // A brand-new case is started at the current state and committed before
        // the advance. If another fire created the same case concurrently, the
        // already-stored case is used.
        if (existing is null)
        {
            // The case starts at the state just used to pick the transition, so the advance runs
            // from the same state the legality check saw.
            existing = WorkflowInstance.Start(
                caseId: id,
                definitionKey: definition.Key,
                version: definition.Version,
                participants: new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["subject"] = $"{entity.EntityType}:{entity.EntityId}",
                },
                initialNode: caseState,
                startInput: new Dictionary<string, string>(StringComparer.Ordinal),
                definitionScope: null);

            try
            {
                await _cases.SaveAsync(existing, ct).ConfigureAwait(false);
            }
            catch (ConcurrencyException)
            {
                // A concurrency failure is accepted only when a case with this id can now be
                // loaded; otherwise the original exception is rethrown.
                if (await _cases.LoadAsync(id, ct).ConfigureAwait(false) is null)
                    throw;
            }
        }

        var opActor = new EntityActor(actor.TenantId, actor.UserId, actor.Email);
        var scope = new ValraVan.Workflow.Abstractions.Execution.WorkflowOperationScope(
            actor.TenantId, actor.UserId, actor.Email);

        var result = await _engine.AdvanceAsync(
            id, definition, transition.Id, entity, opActor, scope,
            context, eventContext, ct).ConfigureAwait(false);

        if (result.Advanced)
        {
            // The engine's reported nodes are preferred; the pre-fire state and the transition's
            // target are fallbacks when it leaves them null.
            return TransitionResult.Ok(
                result.FromNode ?? caseState,
                result.ToNode   ?? transition.ToStateId);
        }

        // A blocked fire carries the attempted transition's from/to states.
        var (code, detail) = MapBlocked(result, transition);
        return TransitionResult.Fail(caseState, transition.ToStateId, code, detail);
    }

    /// <summary>
    /// Given a case instance and the entity's live column, derive the state from
    /// the marking's token. If column and marking disagree, re-project the column
    /// from the marking and log a warning.
    /// </summary>
    private async Task<string> ReconcileColumnToMarkingAsync(
        WorkflowInstance existing,
        WorkflowDefinition definition,
        IEntityStatusAdapter adapter,
        EntityRef entity,
        string columnStatus,
        CancellationToken ct)
    {
        // Only the first marking token is read; the scheme is treated as resting in one state at a
        // time.
        var token = existing.Marking.FirstOrDefault();
        if (token is null)
        {
            // No token in the marking: fall back to the column rather than
            // manufacture a node.
            return columnStatus;
        }
        var node = definition.Nodes.FirstOrDefault(n =>
            string.Equals(n.Id, token.Node, StringComparison.Ordinal));
        var markingStatus = node?.MapsToStatus;
        if (markingStatus is null)
        {
            // A node without a mapped status, or a token naming a node the definition lacks,
            // leaves the column as the state.
            return columnStatus;                                    // pseudo node
        }

        if (string.Equals(markingStatus, columnStatus, StringComparison.Ordinal))
        {
            return markingStatus;
        }

        // The column is written before the warning is logged, so a failing write propagates and no
        // drift warning is logged.
        await adapter.ApplyStateChangeAsync(entity, markingStatus, ct).ConfigureAwait(false);
        _logger?.LogWarning(
            "Lifecycle status column drift reconciled for {EntityType}:{EntityId} (tenant {TenantId}, scheme {SchemeKey}): column was '{ColumnStatus}' but the authoritative WorkflowInstance marking rests at '{MarkingStatus}'. The column has been re-projected to the marking (spec §5); a prior status projection did not land.",
            entity.EntityType, entity.EntityId, entity.TenantId, definition.Key, columnStatus, markingStatus);
        return markingStatus;
    }

    /// <summary>
    /// True when <paramref name="current"/> is a declared target of a transition
    /// named <paramref name="transitionName"/> and that name is not itself legal
    /// from <paramref name="current"/>.
    /// </summary>
    private static bool IsAtTarget(LifecycleScheme scheme, string transitionName, string current)
    {
        var knownCandidateTargets = scheme.Transitions
            .Where(t => string.Equals(t.Name, transitionName, StringComparison.Ordinal))
            .Select(t => t.ToStateId)
            .ToHashSet(StringComparer.Ordinal);
        var isLegalFromCurrent = scheme.OutgoingFrom(current)
            .Any(t => string.Equals(t.Name, transitionName, StringComparison.Ordinal));
        // Requiring the name to be illegal from current keeps a self-loop transition from being
        // reported as already at target.
        return knownCandidateTargets.Contains(current) && !isLegalFromCurrent;
    }

    /// <summary>
    /// Maps an <see cref="WorkflowAdvanceResult"/>'s typed <c>ErrorCode</c> to the
    /// machine-readable <c>lifecycle_*</c> code returned to the handler.
    /// </summary>
    private static (string Code, string Detail) MapBlocked(
        WorkflowAdvanceResult result,
        LifecycleTransition transition)
    {
        // Codes not listed here, including null, collapse to lifecycle_effect_failed.
        var code = result.ErrorCode switch
        {
            "GUARD_REJECTED"     => "lifecycle_guard_rejected",
            "VALIDATION_BLOCKED" => "lifecycle_validation_blocked",
            "CASE_NOT_FOUND"
                or "TRANSITION_UNKNOWN"
                or "ILLEGAL_ARC"     => "lifecycle_illegal_transition",
            "ACTION_ORPHANED"     => "lifecycle_action_orphaned",
            "SETFIELD_NO_FIELD"   => "lifecycle_setfield_no_field",
            "WEBHOOK_NO_URL"      => "lifecycle_webhook_no_url",
            "WEBHOOK_FAILED"
                or "WEBHOOK_UNAVAILABLE" => "lifecycle_webhook_failed",
            _ => "lifecycle_effect_failed",
        };

        // Validation violations are joined with " | "; with none, the raw engine code is the
        // detail.
        var detail = code switch
        {
            "lifecycle_validation_blocked"  => result.Violations.Count > 0
                ? string.Join(" | ", result.Violations)
                : result.ErrorCode,
            "lifecycle_guard_rejected"      => $"Transition '{transition.Name}' is blocked by its guard condition.",
            "lifecycle_illegal_transition"  => $"Transition '{transition.Name}' could not be applied from the case's current marking.",
            _                               => result.ErrorCode,
        };

        return (code, detail);
    }

    /// <summary>
    /// Case key: <c>$"case:{tenantId}:{schemeId}:{entityId}"</c>.
    /// </summary>
    private static string WorkflowId(string tenantId, string schemeId, string entityId)
        => $"case:{tenantId}:{schemeId}:{entityId}";
}
