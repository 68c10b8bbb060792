using System.Globalization;
using Dispatch;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Domain.Inbox.Events;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Abstractions.Inbox;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Inbox;

/// <summary>
/// Default <see cref="IInboxLifecycleService"/> per ADR-INBX-0010 §10.
/// Owns the rehydrate → mutate → save → publish → audit loop: reload from
/// <see cref="IInboxAggregateResolver"/>, apply the lifecycle change,
/// persist via <see cref="IInboxAggregateStore"/>, publish via Dispatch,
/// then audit.
///
/// Every persisted phase event is published as an
/// <see cref="InboxLifecycleEvent"/>.
/// </summary>
public sealed class InboxLifecycleService : IInboxLifecycleService
{
    private readonly IInboxAggregateResolver _resolver;
    private readonly IInboxAggregateStore _store;
    private readonly IPublisher _publisher;
    private readonly IReadOnlyList<Abstractions.Inbox.Escalation.IEscalationNotifier> _notifiers;
    private readonly ValraVan.Application.Audit.IAuditLogger _audit;
    private readonly ILogger<InboxLifecycleService> _logger;

    public InboxLifecycleService(
        IInboxAggregateResolver resolver,
        IInboxAggregateStore store,
        IPublisher publisher,
        IEnumerable<Abstractions.Inbox.Escalation.IEscalationNotifier> notifiers,
        ValraVan.Application.Audit.IAuditLogger audit,
        ILogger<InboxLifecycleService> logger)
    {
        _resolver = resolver;
        _store = store;
        _publisher = publisher;
        // Reuses the injected sequence when it is already a list, otherwise materialises it once,
        // so the notifiers are enumerated only once and Count is cheap.
        _notifiers = notifiers as IReadOnlyList<Abstractions.Inbox.Escalation.IEscalationNotifier>
                     ?? notifiers.ToArray();
        _audit = audit;
        _logger = logger;
    }

    public Task<InboxAggregate> AckAsync(string aggregateKey, ScopeContext scope, CancellationToken ct) =>
        ExecuteAsync(
            aggregateKey, scope,
            agg => agg.Ack(ActorReference(scope)),
            ct);

    public Task<InboxAggregate> DeferAsync(string aggregateKey, DateTime until, ScopeContext scope, CancellationToken ct) =>
        ExecuteAsync(
            aggregateKey, scope,
            agg => agg.Defer(until, ActorReference(scope)),
            ct);

    public async Task<InboxAggregate> ResolveAsync(string aggregateKey, InboxResolution resolution, string? notes, ScopeContext scope, CancellationToken ct)
    {
        var agg = await ExecuteAsync(
            aggregateKey, scope,
            a => a.Resolve(resolution, notes, ActorReference(scope)),
            ct).ConfigureAwait(false);

        // Close the loop back to anyone who bumped this aggregate up: the
        // resolver gets told it reached a conclusion, with the notifier’s
        // channel-neutral receipt as the (now closed) thread.
        if (agg.Lifecycle.EscalationLevel > 0)
        {
            await NotifyEscalatorClosedAsync(agg, "resolved (" + resolution.ToString().ToLowerInvariant() + ")", scope, ct)
                .ConfigureAwait(false);
        }

        return agg;
    }

    public Task<InboxAggregate> ReopenAsync(string aggregateKey, string reason, ScopeContext scope, CancellationToken ct) =>
        ExecuteAsync(
            aggregateKey, scope,
            agg => agg.Reopen(reason, ActorReference(scope)),
            ct);

    public async Task<InboxAggregate> EscalateAsync(string aggregateKey, int newLevel, EscalationDirective? directive, ScopeContext scope, CancellationToken ct)
    {
        // ADR-INBX-0010 §7: pin a per-aggregate root correlation the FIRST
        // time this (notifier-backed) bump happens, and bake it into the
        // directive. Every later message reuses the stored root; the
        // notifier derives the per-message DeliveryID locally.
        if (directive is { IsGfLocal: false } && !string.IsNullOrWhiteSpace(directive.Target) && newLevel > 0)
        {
            // The inbound key depends only on the aggregate key. Repeated escalations of the same
            // item therefore resolve to the same stored thread correlation.
            var inbound = "escalation:" + aggregateKey;
            var thread = await _store.EnsureCorrelationAsync(scope.TenantId, aggregateKey, inbound, ct)
                .ConfigureAwait(false);
            // The thread token is set on the directive before the mutation runs, so the Escalated
            // event carries it and it reaches the published envelope as EscalateThreadToken.
            directive = directive with { ThreadToken = thread };
        }

        // The aggregate method publishes InboxAggregateEscalatedEvent on
        // effective change, which feeds the ordinary persist/publish/audit
        // pipeline. Re-escalating to the same level is a no-op and nothing
        // publishes. The model may keep typing target/priority/note across
        // otherwise no-op calls, so gf_local delivery keys on the state
        // transition (GF_LOCAL) rather than on "an event was published".
        var agg = await ExecuteAsync(
            aggregateKey, scope,
            a => a.Escalate(newLevel, ActorReference(scope), directive, scope.UserId),
            ct).ConfigureAwait(false);

        // This runs after the level change has been saved and published. A failure here throws to
        // the caller, but the raised level stays persisted.
        if (directive is { IsGfLocal: true } && !string.IsNullOrWhiteSpace(directive.Target))
        {
            // Deliverable delivery. 0 rows affected means the conditional
            // update declined (the item is bound to an active workflow or
            // is already gone): an honest failure beats a phantom success.
            await DeliverGfLocalAsync(agg, directive, scope, ct).ConfigureAwait(false);
        }

        // The closed notice is sent on every call with level 0, including a repeat de-escalation
        // that changed nothing.
        if (newLevel == 0)
        {
            await NotifyEscalatorClosedAsync(agg, "de-escalated", scope, ct).ConfigureAwait(false);
        }

        return agg;
    }

    /// <summary>
    /// ADR-INBX-0010 §4.2 local delivery: reassign the owner to the directive's
    /// target user and notify that user through every registered
    /// <see cref="Abstractions.Inbox.Escalation.IEscalationNotifier"/>.
    /// </summary>
    private async Task DeliverGfLocalAsync(InboxAggregate agg, EscalationDirective directive, ScopeContext scope, CancellationToken ct)
    {
        var targetUserId = directive.Target;

        var moved = await _store.ReassignHeadAsync(scope.TenantId, agg.AggregateKey, targetUserId, directive.Priority, ct)
            .ConfigureAwait(false);
        // Zero affected rows means the conditional reassignment did not apply. Throwing makes the
        // caller see a failure even though the escalation itself was already committed.
        if (moved == 0)
        {
            throw new InvalidOperationException(
                "Couldn't hand '" + agg.AggregateKey + "' to another user — it is workflow-bound or no longer present. "
                + "The escalation level was raised, but ownership was not reassigned and no one was notified.");
        }

        // The user column is already flipped; a notifier outage (SignalR down,
        // Teams channel gone) must not fail an established handover, so notify
        // is best-effort per channel.
        if (_notifiers.Count == 0)
        {
            return;
        }

        var notice = new Abstractions.Inbox.Escalation.EscalationNotice(
            agg.AggregateKey,
            agg.Remote.Title ?? agg.AggregateKey,
            agg.Lifecycle.EscalationLevel,
            directive.Priority,
            directive.Note,
            ActorReference(scope));

        // Every notifier is tried in turn; one channel's exception is logged and does not stop the
        // others.
        foreach (var notifier in _notifiers)
        {
            try
            {
                await notifier.NotifyEscalatedAsync(scope.TenantId, targetUserId, notice, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Escalation notify via {Channel} failed for {Key} → {Target} (best-effort; item already reassigned)",
                    notifier.ChannelKey, agg.AggregateKey, targetUserId);
            }
        }
    }

    /// <summary>
    /// The reply leg: tell the escalation's human resolver that their owner
    /// concluded, routed on the aggregate's channel-neutral
    /// <c>EscalateThreadToken</c>. Best-effort by design: a notifier outage
    /// must not fail an established conclusion, and a missing escalator
    /// (no channel tokens, nobody bumped anyone) is simply skipped.
    /// </summary>
    private async Task NotifyEscalatorClosedAsync(InboxAggregate agg, string action, ScopeContext scope, CancellationToken ct)
    {
        if (_notifiers.Count == 0)
        {
            return;
        }

        // The escalator is whoever bumped THIS aggregate: the actor of its
        // newest Escalated event. NEVER a per-feature default, and never
        // inferred from the concluder. A self-resolve is silent (the
        // resolver is already in the room with their own command).
        var escalatorUserId = await _store.GetActiveEscalatorAsync(scope.TenantId, agg.AggregateKey, ct)
            .ConfigureAwait(false);
        // An item with no recorded escalator has no one to notify, so the method returns quietly.
        if (string.IsNullOrEmpty(escalatorUserId))
        {
            return;
        }
        // Ordinal comparison: user ids that differ only in case count as different users, so that
        // escalator is still notified.
        if (string.Equals(escalatorUserId, scope.UserId, StringComparison.Ordinal))
        {
            return;
        }

        var notice = new Abstractions.Inbox.Escalation.EscalationClosedNotice(
            agg.AggregateKey,
            agg.Remote.Title ?? agg.AggregateKey,
            action,
            ActorReference(scope));

        foreach (var notifier in _notifiers)
        {
            try
            {
                await notifier.NotifyEscalationClosedAsync(scope.TenantId, escalatorUserId, notice, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Escalation-closed notify via {Channel} failed for {Key} → escalator {Escalator} (best-effort)",
                    notifier.ChannelKey, agg.AggregateKey, escalatorUserId);
            }
        }
    }

    public Task<InboxAggregate> CommentAsync(string aggregateKey, string text, ScopeContext scope, CancellationToken ct) =>
        ExecuteAsync(
            aggregateKey, scope,
            agg => agg.Comment(text, ActorReference(scope)),
            ct);

    private async Task<InboxAggregate> ExecuteAsync(
        string key,
        ScopeContext scope,
        Action<InboxAggregate> mutate,
        CancellationToken ct)
    {
        // Three attempts in total: a conflict on attempts 1 and 2 is logged and retried, while a
        // conflict on attempt 3 fails the exception filter and reaches the caller.
        const int maxAttempts = 3;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            // Each attempt reloads the aggregate from the resolver rather than reusing the
            // previous instance, so the mutation is reapplied to fresh state after a conflicting
            // edit; reusing a stale aggregate would make every retry conflict again.
            var agg = await Require(key, scope, ct).ConfigureAwait(false);
            mutate(agg);

            try
            {
                // Only InboxAggregateConcurrencyException is retried. Any other failure from
                // saving, including AggregateNotFoundException from Require, escapes on the first
                // attempt.
                await PublishAsync(agg, scope, InboxLifecycleOrigin.UserCommand, ct).ConfigureAwait(false);
                return agg;
            }
            catch (InboxAggregateConcurrencyException) when (attempt < maxAttempts)
            {
                _logger.LogInformation(
                    "Inbox lifecycle CAS conflict on {Key} (attempt {Attempt}/{Max}) — reloading + retrying",
                    key, attempt, maxAttempts);
            }
        }

        // Unreachable: loop returns or throws.
        throw new InvalidOperationException("Unreachable.");
    }

    /// <summary>
    /// Falls back from user id to email, then to the literal "system". Whitespace-only values are
    /// skipped, so an empty user id with an email present yields the email.
    /// </summary>
    private static string ActorReference(ScopeContext scope) =>
        !string.IsNullOrWhiteSpace(scope.UserId) ? scope.UserId! :
        !string.IsNullOrWhiteSpace(scope.Email) ? scope.Email! :
        "system";

    private async Task<InboxAggregate> Require(string key, ScopeContext scope, CancellationToken ct) =>
        await _resolver.ResolveAsync(key, scope, hint: null, ct).ConfigureAwait(false)
        ?? throw new AggregateNotFoundException(key);

    private async Task PublishAsync(InboxAggregate agg, ScopeContext scope, InboxLifecycleOrigin origin, CancellationToken ct)
    {
        // Events are dequeued before the save. If the save throws a conflict, this aggregate
        // instance and its events are discarded, and the retry produces new events from reloaded
        // state.
        var events = agg.DequeueEvents();
        // The save comes before any publish or audit, so a conflicting edit stops the loop before
        // anything leaves the process. Publish and audit failures after this point never roll the
        // save back.
        await _store.SaveLifecycleAsync(agg, events, ct).ConfigureAwait(false);

        foreach (var domainEvt in events)
        {
            var envelope = ToEnvelope(domainEvt, scope, origin);
            try
            {
                // Publishing is per event and best-effort: a failed publish is logged, auditing
                // still runs, and the remaining events are still published.
                await _publisher.PublishAsync(envelope, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                        ex,
                        "Failed to publish lifecycle envelope for aggregate {Key} action {Action} (best-effort; local state committed)",
                        agg.AggregateKey, envelope.Action);
            }

            // Each event is audited even when its publish failed, so the audit trail follows
            // committed state rather than delivery.
            LogAudit(domainEvt, agg, scope, origin);
        }
    }

    /// <summary>
    /// Route a platform-neutral 1:1 audit row through the injected
    /// <see cref="ValraVan.Application.Audit.IAuditLogger"/>. Any failure
    /// while building or writing the row is logged and swallowed so an
    /// unusual phase-event payload can never abort the surrounding
    /// lifecycle write loop.
    /// </summary>
    private void LogAudit(InboxAggregateLifecycleDomainEvent evt, InboxAggregate agg, ScopeContext scope, InboxLifecycleOrigin origin)
    {
        // The try covers building the row as well as writing it, so an unexpected payload only
        // produces a warning.
        try
        {
            var (lifecycleAction, extraMetadata) = AuditDetailsOf(evt);
            var metadata = new Dictionary<string, object?>
            {
                ["lifecycleAction"]   = lifecycleAction,
                ["lifecycleSequence"] = evt.LifecycleSequence,
                ["origin"]            = origin.ToString(),
                ["actorUserId"]       = scope.UserId ?? string.Empty,
            };
            // Per-kind metadata is copied last, so a kind-specific key would overwrite a base key
            // with the same name.
            foreach (var kvp in extraMetadata)
                metadata[kvp.Key] = kvp.Value;

            _audit.Log(new ValraVan.Application.Audit.AuditEvent
            {
                Action       = ValraVan.Application.Audit.AuditAction.Update,
                Outcome      = ValraVan.Application.Audit.AuditOutcome.Success,
                ActorId      = ActorReference(scope),
                ActorType    = origin == InboxLifecycleOrigin.UserCommand
                    ? ValraVan.Application.Audit.ActorType.User
                    : origin is InboxLifecycleOrigin.IngestorRefresh or InboxLifecycleOrigin.IngestorTerminal
                        ? ValraVan.Application.Audit.ActorType.System
                        : ValraVan.Application.Audit.ActorType.Agent,
                TenantId     = scope.TenantId,
                ResourceType = "inbox-aggregate",
                ResourceId   = agg.AggregateKey,
                Source       = "inbox-lifecycle",
                Operation    = lifecycleAction,
                Metadata     = metadata,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Audit log failed for aggregate {Key} (best-effort; local state committed)", agg.AggregateKey);
        }
    }

    /// <summary>
    /// Canonical audit-action string for one phase event paired with the
    /// per-kind metadata bag. Returned as a tuple so the caller can fold both
    /// halves into a single 1:1 audit row.
    /// </summary>
    private static (string action, Dictionary<string, object?> metadata) AuditDetailsOf(InboxAggregateLifecycleDomainEvent evt) => evt switch
    {
        InboxAggregateAckedEvent =>
            ("acked", new Dictionary<string, object?>()),
        InboxAggregateDeferredEvent d =>
            ("deferred", new Dictionary<string, object?> { ["deferredUntil"] = d.DeferredUntil.ToString("O") }),
        InboxAggregateResolvedEvent r =>
            ("resolved", new Dictionary<string, object?> { ["resolution"] = r.Resolution.ToString() }),
        InboxAggregateReopenedEvent rp =>
            ("reopened", new Dictionary<string, object?> { ["reason"] = rp.Reason }),
        InboxAggregateEscalatedEvent es =>
            (es.NewLevel >= es.OldLevel ? "escalated" : "deescalated",
             new Dictionary<string, object?>
             {
                 ["oldLevel"] = es.OldLevel,
                 ["newLevel"] = es.NewLevel,
                 ["target"]   = es.Target ?? string.Empty,
                 ["priority"] = es.Priority ?? string.Empty,
             }),
        InboxAggregateCommentedEvent c =>
            ("commented", new Dictionary<string, object?> { ["textLength"] = c.Text?.Length ?? 0 }),
        _ =>
            ("unknown", new Dictionary<string, object?>()),
    };

    private static InboxLifecycleEvent ToEnvelope(InboxAggregateLifecycleDomainEvent domainEvt, ScopeContext scope, InboxLifecycleOrigin origin)
    {
        // Unlike the audit mapping, an unknown event type throws here. That exception escapes
        // PublishAsync after the save has already committed.
        return domainEvt switch
        {
            InboxAggregateAckedEvent e => Build(
                e,
                InboxLifecycleAction.Acked,
                origin,
                scope,
                new() { ["AckedBy"] = e.AckedBy }),

            InboxAggregateDeferredEvent e => Build(
                e,
                InboxLifecycleAction.Deferred,
                origin,
                scope,
                new()
                {
                    ["DeferredBy"] = e.DeferredBy,
                    ["DeferredUntil"] = e.DeferredUntil.ToString("O"),
                }),

            InboxAggregateResolvedEvent e => Build(
                e,
                InboxLifecycleAction.Resolved,
                origin,
                scope,
                new()
                {
                    ["ResolvedBy"] = e.ResolvedBy,
                    ["Resolution"] = e.Resolution.ToString(),
                    ["Notes"] = e.Notes ?? string.Empty,
                }),

            InboxAggregateReopenedEvent e => Build(
                e,
                InboxLifecycleAction.Reopened,
                origin,
                scope,
                new()
                {
                    ["ReopenedBy"] = e.ReopenedBy,
                    ["Reason"] = e.Reason,
                }),

            InboxAggregateEscalatedEvent e => Build(
                e,
                e.NewLevel < e.OldLevel ? InboxLifecycleAction.Deescalated : InboxLifecycleAction.Escalated,
                origin,
                scope,
                BuildEscalateProps(e)),

            InboxAggregateCommentedEvent e => Build(
                e,
                InboxLifecycleAction.Commented,
                origin,
                scope,
                new()
                {
                    ["CommentedBy"] = e.CommentedBy,
                    ["Text"]        = e.Text,
                }),

            _ => throw new InvalidOperationException(
                $"Unknown lifecycle event type: {domainEvt.GetType().Name}"),
        };
    }

    private static Dictionary<string, string> BuildEscalateProps(InboxAggregateEscalatedEvent e)
    {
        var props = new Dictionary<string, string>
        {
            ["EscalatedBy"] = e.EscalatedBy,
            ["OldLevel"] = e.OldLevel.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["NewLevel"] = e.NewLevel.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
        // Optional escalation fields are added only when non-empty, so route conditions can test
        // whether a key is present.
        if (!string.IsNullOrEmpty(e.Channel)) { props["EscalateChannel"] = e.Channel!; }
        if (!string.IsNullOrEmpty(e.Target)) { props["EscalateTarget"] = e.Target!; }
        if (!string.IsNullOrEmpty(e.Priority)) { props["EscalatePriority"] = e.Priority!; }
        if (!string.IsNullOrEmpty(e.Note)) { props["EscalateNote"] = e.Note!; }
        if (!string.IsNullOrEmpty(e.ThreadToken)) { props["EscalateThreadToken"] = e.ThreadToken!; }
        // Tracked-recipient escalations (§6) stamp the recipient so the
        // listener's webhook Condition can scope to the inbox item owner.
        if (!string.IsNullOrEmpty(e.Recipient)) { props["EscalateRecipient"] = e.Recipient!; }
        return props;
    }

    private static InboxLifecycleEvent Build(
        InboxAggregateLifecycleDomainEvent baseEvt,
        InboxLifecycleAction action,
        InboxLifecycleOrigin origin,
        ScopeContext scope,
        Dictionary<string, string> properties) =>
        new(
            AggregateKey: baseEvt.AggregateKey,
            Source: baseEvt.Source?.ToLowerInvariant() ?? "",
            Action: action,
            Origin: origin,
            LifecycleSequence: baseEvt.LifecycleSequence,
            At: baseEvt.At,
            ActorScope: scope,
            Properties: properties);
}
