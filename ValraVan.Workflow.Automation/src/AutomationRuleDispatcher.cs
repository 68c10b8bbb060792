using System.Globalization;
using Microsoft.Extensions.Logging;
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Entities.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;
using ValraVan.Predicates;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;
using ValraVan.Workflow.Application;

namespace ValraVan.Workflow.Automation;

/// <summary>
/// Matches an event (or a schedule tick) against the enabled automation rules of its tenant and of
/// the platform, and starts one case per action of every matching rule. A rule's filter is a
/// predicate over the event's fields (empty matches every event); a schedule rule's filter is its
/// interval (<see cref="ScheduleInterval"/>). Cases run the definitions of the rule's own scope.
/// </summary>
public sealed class AutomationRuleDispatcher
{
    public const string InboxLifecycleKind = "inbox-lifecycle";
    public const string ApprovalDecisionKind = "approval-decision";
    public const string ScheduleKind = "schedule";

    private readonly IAutomationRuleStore _rules;
    private readonly IWorkflowStarter _starter;
    private readonly NRecoPredicateCore _predicates;
    private readonly ILogger<AutomationRuleDispatcher> _logger;
    private readonly ITenantAliases? _aliases;

    public AutomationRuleDispatcher(
        IAutomationRuleStore rules,
        IWorkflowStarter starter,
        NRecoPredicateCore predicates,
        ILogger<AutomationRuleDispatcher> logger,
        ITenantAliases? aliases = null)
    {
        _rules = rules;
        _starter = starter;
        _predicates = predicates;
        _logger = logger;
        _aliases = aliases;
    }

    /// <summary>Starts the cases of every inbox-lifecycle rule matching the envelope; returns how many started.</summary>
    public Task<int> DispatchAsync(InboxLifecycleEvent envelope, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        var tenant = envelope.ActorScope.TenantId;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["source"] = envelope.Source,
            ["action"] = envelope.Action.ToString().ToLowerInvariant(),
            ["origin"] = envelope.Origin.ToString().ToLowerInvariant(),
            ["aggregateKey"] = envelope.AggregateKey,
            ["sequence"] = envelope.LifecycleSequence.ToString(CultureInfo.InvariantCulture),
            ["tenantId"] = tenant,
        };
        var properties = envelope.Properties.ToDictionary(p => "properties." + p.Key, p => p.Value, StringComparer.Ordinal);
        var entity = new EntityRef(envelope.Source, envelope.Source, envelope.AggregateKey, tenant);
        return DispatchEventAsync(tenant, InboxLifecycleKind, fields, properties, entity,
            envelope.ActorScope.UserId, ct);
    }

    /// <summary>Starts the cases of every approval-decision rule matching the decision; returns how many started.</summary>
    public Task<int> DispatchApprovalDecidedAsync(ApprovalDecided decided, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(decided);
        var fields = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["requestId"] = decided.RequestId,
            ["status"] = decided.Status,
            ["action"] = decided.Action,
            ["actorUserId"] = decided.ActorUserId,
            ["tenantId"] = decided.ActorTenantId,
        };
        var entity = new EntityRef("approval", "ApprovalRequest", decided.RequestId, decided.ActorTenantId);
        return DispatchEventAsync(decided.ActorTenantId, ApprovalDecisionKind, fields,
            new Dictionary<string, string>(), entity, decided.ActorUserId, ct);
    }

    /// <summary>
    /// Starts the cases of every schedule rule whose interval slot containing <paramref name="now"/>
    /// has not run yet. The case id names the rule, action and slot, so a slot runs once however
    /// many ticks (or hosts) see it.
    /// </summary>
    public async Task<int> DispatchScheduleAsync(string tenantId, DateTimeOffset now, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tenantId);
        var tenant = _aliases?.Current(tenantId) ?? tenantId;
        var started = 0;
        foreach (var rule in await RulesAsync(tenant, ScheduleKind, ct).ConfigureAwait(false))
        {
            if (ScheduleInterval.SecondsOf(rule.Trigger.Filter) is not { } seconds) continue;
            var slot = now.ToUnixTimeSeconds() / seconds;
            var fields = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["ruleId"] = rule.Id,
                ["slot"] = slot.ToString(CultureInfo.InvariantCulture),
                ["tenantId"] = tenant,
            };
            var entity = new EntityRef("schedule", "AutomationRule", rule.Id, tenant);
            for (var i = 0; i < rule.Actions.Count; i++)
            {
                var caseId = $"case:{tenant}:{rule.Actions[i].DefinitionKey}:{rule.Id}:{i}:{slot}";
                if (await StartAsync(tenant, rule, rule.Actions[i], fields, new Dictionary<string, string>(),
                        entity, null, caseId, ct).ConfigureAwait(false))
                    started++;
            }
        }
        return started;
    }

    private async Task<int> DispatchEventAsync(
        string tenantId, string kind, Dictionary<string, string> fields, Dictionary<string, string> extra,
        EntityRef entity, string? userId, CancellationToken ct)
    {
        var tenant = _aliases?.Current(tenantId) ?? tenantId;
        var started = 0;
        foreach (var rule in await RulesAsync(tenant, kind, ct).ConfigureAwait(false))
        {
            if (!Matches(rule, fields)) continue;
            foreach (var action in rule.Actions)
            {
                if (await StartAsync(tenant, rule, action, fields, extra, entity, userId, null, ct).ConfigureAwait(false))
                    started++;
            }
        }
        return started;
    }

    private async Task<IReadOnlyList<AutomationRule>> RulesAsync(string tenant, string kind, CancellationToken ct)
    {
        IReadOnlyList<string> scopes = string.Equals(tenant, WorkflowScope.Platform, StringComparison.Ordinal)
            ? [tenant]
            : [tenant, WorkflowScope.Platform];
        return await _rules.GetEnabledByKindAsync(scopes, kind, ct).ConfigureAwait(false);
    }

    /// <summary>A filter that cannot be evaluated over the event's fields matches nothing.</summary>
    private bool Matches(AutomationRule rule, Dictionary<string, string> fields)
    {
        try
        {
            return _predicates.EvaluateBool(rule.Trigger.Filter,
                fields.ToDictionary(f => f.Key, f => (object)f.Value, StringComparer.Ordinal),
                PredicateEvalOptions.Trigger);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Automation rule {RuleId}: filter '{Filter}' could not be evaluated; rule skipped",
                rule.Id, rule.Trigger.Filter);
            return false;
        }
    }

    /// <summary>
    /// Starts one case. The event's fields (and <paramref name="extra"/>) join the action's start
    /// input as the case's event context, read by <c>{{token}}</c> parameters; true when a new case
    /// was started.
    /// </summary>
    private async Task<bool> StartAsync(
        string tenant, AutomationRule rule, StartWorkflowAction action, Dictionary<string, string> fields,
        Dictionary<string, string> extra, EntityRef entity, string? userId, string? caseId, CancellationToken ct)
    {
        var input = new Dictionary<string, string>(action.StartInput, StringComparer.Ordinal);
        foreach (var (key, value) in fields.Concat(extra)) input.TryAdd(key, value);
        input[EventContextTokens.MarkerKey] = rule.Trigger.Kind;

        var advance = action.AdvanceOnStart
            ? new WorkflowInitialAdvance(WorkflowInitialAdvance.InitialTransitionSentinel, entity,
                new EntityActor(tenant, userId), new WorkflowOperationScope(tenant, userId),
                fields.ToDictionary(f => f.Key, f => (object)f.Value, StringComparer.Ordinal))
            : null;

        var result = await _starter.StartCaseAsync(new WorkflowStartRequest(
            tenant, action.DefinitionKey, null, action.Participants, input,
            WorkflowId: caseId, InitialAdvance: advance, DefinitionScope: rule.TenantId), ct).ConfigureAwait(false);
        if (result.Advance is { Advanced: false, IsSuspended: false } blocked)
        {
            _logger.LogWarning("Automation rule {RuleId}: case {WorkflowId} started but its first advance was blocked ({Code})",
                rule.Id, result.WorkflowId, blocked.ErrorCode);
        }
        return !result.AlreadyExisted;
    }
}
