/*
 * Exposes inbox lifecycle actions to the UI, and each call builds a fresh interactive scope with
 * "system" as the fallback actor. Reading an aggregate and resolving one both evaluate the
 * approval gate against the item's owner. Ack, Defer, Reopen, Escalate and Comment forward
 * straight to the lifecycle service without consulting the gate. When the gate refuses a resolve,
 * the attempt is audited and rejected with UnauthorizedAccessException before the lifecycle
 * service is called.
 */
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Application.Audit;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>Server-side implementation of <see cref="IUiInboxLifecycleService"/>. Resolves identity from
/// the interactive identity context and builds its own interactive scope. The approval gate is enforced
/// here: the lifecycle services it calls are thin.</summary>
public sealed class ServerInboxLifecycleService : IUiInboxLifecycleService
{
    private readonly IInboxLifecycleService _lifecycle;
    private readonly IInboxAggregateResolver _resolver;
    private readonly IIdentityContext _identity;
    private readonly IInboxApprovalGate _gate;
    private readonly IInboxService _inbox;
    private readonly IAuditLogger _audit;

    public ServerInboxLifecycleService(IInboxLifecycleService lifecycle, IInboxAggregateResolver resolver,
        IIdentityContext identity, IInboxApprovalGate gate, IInboxService inbox, IAuditLogger audit)
    {
        _lifecycle = lifecycle; _resolver = resolver; _identity = identity;
        _gate = gate; _inbox = inbox; _audit = audit;
    }

    public async Task<UiInboxAggregate?> GetAggregateAsync(string aggregateKey, CancellationToken ct = default)
    {
        var scope = MakeScope();
        // A missing aggregate returns null to the UI here, whereas ResolveAsync below throws
        // InvalidOperationException in the same case.
        var agg = await _resolver.ResolveAsync(aggregateKey, scope, null, ct);
        if (agg is null) return null;

        // The gate runs on every read, so the returned aggregate carries the current
        // RequiresApproval and CallerCanApprove values.
        var gate = await EvaluateGateAsync(agg, ct);
        return Map(agg, gate);
    }

    public async Task AckAsync(string aggregateKey, CancellationToken ct = default)
        => await _lifecycle.AckAsync(aggregateKey, MakeScope(), ct);

    public async Task DeferAsync(string aggregateKey, DateTime until, CancellationToken ct = default)
        => await _lifecycle.DeferAsync(aggregateKey, until, MakeScope(), ct);

    public async Task ResolveAsync(string aggregateKey, UiInboxResolution resolution, string notes,
        CancellationToken ct = default)
    {
        var scope = MakeScope();
        var agg = await _resolver.ResolveAsync(aggregateKey, scope, null, ct)
            ?? throw new InvalidOperationException($"Inbox item '{aggregateKey}' not found.");

        var gate = await EvaluateGateAsync(agg, ct);
        // The call is refused only when the item is gated and the caller is not an approver; items
        // that need no approval resolve for anyone.
        if (gate.RequiresApproval && !gate.CallerCanApprove)
        {
            try
            {
                // ActorId falls back from email to user id and then to "system", while the
                // metadata records the user id or an empty string.
                _audit.Log(new AuditEvent
                {
                    Action = AuditAction.UnauthorizedAccess,
                    Outcome = AuditOutcome.Failure,
                    ActorId = _identity.Email ?? _identity.UserId ?? "system",
                    ActorType = ActorType.User,
                    TenantId = _identity.TenantId,
                    ResourceType = "inbox-aggregate",
                    ResourceId = aggregateKey,
                    Source = "inbox-lifecycle",
                    Operation = resolution == UiInboxResolution.Completed ? "resolved" : "rejected",
                    ErrorMessage = "Approval gate: caller is not an approver.",
                    Metadata = new Dictionary<string, object?> { ["actorUserId"] = _identity.UserId ?? "" }
                });
            }
            catch { /* audit never breaks the caller */ }
            // Both Completed and Rejected are blocked alike; the audit operation only records which one
            // was attempted.
            throw new UnauthorizedAccessException(
                "Approval required: you are not an approver for this item.");
        }

        // MapResolution runs only after the gate check, so an unknown resolution on a refused call
        // throws UnauthorizedAccessException and is audited as "rejected" rather than reaching
        // ArgumentOutOfRangeException.
        await _lifecycle.ResolveAsync(aggregateKey, MapResolution(resolution), notes, scope, ct);
    }

    public async Task ReopenAsync(string aggregateKey, string? reason, CancellationToken ct = default)
        => await _lifecycle.ReopenAsync(aggregateKey, reason, MakeScope(), ct);

    public async Task EscalateAsync(string aggregateKey, int newLevel, UiEscalationDirective? directive,
        CancellationToken ct = default)
    {
        // The other fields are copied from the UI directive, the fifth constructor argument is
        // always null, and a null UI directive is passed on as null.
        EscalationDirective? d = directive is null ? null
            : new EscalationDirective(directive.Channel, directive.Target, directive.Priority,
                directive.Note, null, directive.Recipient);
        await _lifecycle.EscalateAsync(aggregateKey, newLevel, d, MakeScope(), ct);
    }

    public async Task CommentAsync(string aggregateKey, string text, CancellationToken ct = default)
        => await _lifecycle.CommentAsync(aggregateKey, text, MakeScope(), ct);

    // Interactive identity supplies the scope; "system" is the fallback actor.
    private ScopeContext MakeScope() => _identity.ToInteractiveScope("system");

    /// <summary>
    /// Loads the item with a system read in the caller's tenant, where a null tenant becomes an
    /// empty string. A missing item hands the gate a null owner, and a null remote title is passed
    /// as an empty string.
    /// </summary>
    private async Task<InboxGateDecision> EvaluateGateAsync(InboxAggregate agg, CancellationToken ct)
    {
        // Approver = the item OWNER, not the caller. Resolve the item's UserId.
        var item = await _inbox.GetByIdSystemAsync(_identity.TenantId ?? string.Empty, agg.Id, ct);
        var ownerUserId = item?.UserId;
        return await _gate.EvaluateAsync(agg.Source, agg.ContentType, agg.Remote.Title ?? "", agg.Remote.Summary,
            ownerUserId, ct);
    }

    /// <summary>
    /// Status is a direct enum cast, so UiLocalStatus must keep the same numeric values as the
    /// domain lifecycle status.
    /// </summary>
    private static UiInboxAggregate Map(InboxAggregate agg, InboxGateDecision gate) => new()
    {
        AggregateKey = agg.AggregateKey,
        Status = (UiLocalStatus)agg.Lifecycle.Status,
        EscalationLevel = agg.Lifecycle.EscalationLevel,
        RequiresApproval = gate.RequiresApproval,
        ViewerCanApprove = gate.CallerCanApprove,
    };

    /// <summary>
    /// Any value beyond Completed and Rejected throws ArgumentOutOfRangeException instead of falling
    /// back to a default.
    /// </summary>
    private static InboxResolution MapResolution(UiInboxResolution r) => r switch
    {
        UiInboxResolution.Completed => InboxResolution.Completed,
        UiInboxResolution.Rejected => InboxResolution.Rejected,
        _ => throw new ArgumentOutOfRangeException(nameof(r), r, "Unknown UI inbox resolution."),
    };
}
