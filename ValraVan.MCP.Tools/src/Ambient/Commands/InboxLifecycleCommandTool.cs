using System.Globalization;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel;
using ValraVan.Identity.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Ambient inbox LIFECYCLE command tool — the full HITL lifecycle (Layer 2 of the ACP host-tools
/// surface): <c>inbox_ack</c>, <c>inbox_defer</c>, <c>inbox_resolve</c>, <c>inbox_reject</c>. Where
/// <see cref="InboxTriageCommandTool"/> performs the dispositions triage itself decides (approve / merge
/// / split), this tool acts on a <b>named</b> item by id — discovered first via <c>inbox_list</c> —
/// driving <c>IInboxService</c> + <c>IInboxLifecycleService</c> + <c>IInboxApprovalGate</c> in-process.
/// It is the model-driven twin of <c>POST /api/inbox/items/{id}/ack | defer | resolve</c> and the
/// reject endpoint.
/// </summary>
/// <remarks>
/// <para><b>Flat vs aggregate, resolved server-side.</b> Every action first looks the item up scoped to
/// the calling agent's identity (<c>IInboxService.GetByIdAsync</c>). When the item carries an
/// <c>AggregateKey</c> it is a workflow-engine aggregate and the action runs through
/// <c>IInboxLifecycleService</c> (ack/defer/resolve, and resolve-as-rejected for reject). When
/// there is no AggregateKey it is the flat <c>notification_inbox</c> row and the action runs through
/// <c>IInboxService</c> directly. The model never has to know which — and never has to pass an aggregate
/// key. <c>inbox_ack</c> on an already-<c>acknowledged</c> row is a success no-op
/// (<c>AlreadyInTargetStatus</c>), mirroring the REST/triage ack convention.</para>
/// <para><b>Approval gate.</b> <c>inbox_resolve</c> and <c>inbox_reject</c> are HITL decisions and are
/// gated: when the target item requires approval and the calling agent is not one of its approvers, the
/// action is refused with <c>approval_required</c>. <c>inbox_ack</c> and <c>inbox_defer</c> are
/// non-HITL triage-state transitions and are <b>not</b> gated.</para>
/// <para><b>Workflow guard.</b> The lifecycle queue is for unattended agents, so a row already bound to a
/// running workflow instance is refused with <c>workflow_bound</c> — the HITL UI drives those. The guard
/// lives here, not in the shared service, mirroring <see cref="InboxPurgeCommandTool"/>.</para>
/// </remarks>
public sealed class InboxLifecycleCommandTool(
    IInboxService inboxService,
    IInboxLifecycleService lifecycleService,
    IInboxApprovalGate gate,
    IIdentityProvider identityProvider,
    IHttpContextAccessor httpContextAccessor,
    ILogger<InboxLifecycleCommandTool> logger)
    : IInboxAckCommandHandler, IInboxDeferCommandHandler, IInboxResolveCommandHandler, IInboxRejectCommandHandler
{
    /// <inheritdoc />
    public Task<Result<InboxActResponse>> HandleAsync(InboxAckRequest request, CancellationToken cancellationToken = default) =>
        ActAsync(
            action: "ack",
            targetStatus: "acknowledged",
            rawId: request.Id,
            gated: false,
            aggregateAct: (key, scope, ct) => lifecycleService.AckAsync(key, scope, ct),
            flatAct: (id, scope, ct) => inboxService.AcknowledgeAsync(scope, id, ct),
            cancellationToken);

    /// <inheritdoc />
    public async Task<Result<InboxActResponse>> HandleAsync(InboxDeferRequest request, CancellationToken cancellationToken = default)
    {
        // AssumeUniversal with AdjustToUniversal treats a timestamp without an offset as UTC and
        // converts one with an offset to UTC, so "2026-06-15T11:00:00+02:00" becomes 09:00 UTC.
        if (!DateTime.TryParse(request.UntilUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var until))
        {
            return Result<InboxActResponse>.Failure(new Error("invalid_input",
                $"'{request.UntilUtc}' is not a valid UTC timestamp (expected ISO-8601, e.g. 2026-06-15T09:00:00Z)."));
        }

        // Only the aggregate path uses the parsed time; the flat defer receives only the note, and
        // the time reaches the response only through deferredUntil on the aggregate path.
        return await ActAsync(
            action: "defer",
            targetStatus: "deferred",
            rawId: request.Id,
            gated: false,
            aggregateAct: (key, scope, ct) => lifecycleService.DeferAsync(key, until, scope, ct),
            flatAct: (id, scope, ct) => inboxService.DeferAsync(scope, id, request.Note, ct),
            cancellationToken,
            deferredUntil: until).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Result<InboxActResponse>> HandleAsync(InboxResolveRequest request, CancellationToken cancellationToken = default)
    {
        InboxResolution resolution;
        // A missing or blank resolution defaults to completed; only "completed" and "rejected", in
        // any case, are accepted.
        if (string.IsNullOrWhiteSpace(request.Resolution) ||
            string.Equals(request.Resolution, "completed", StringComparison.OrdinalIgnoreCase))
        {
            resolution = InboxResolution.Completed;
        }
        else if (string.Equals(request.Resolution, "rejected", StringComparison.OrdinalIgnoreCase))
        {
            resolution = InboxResolution.Rejected;
        }
        else
        {
            return Result<InboxActResponse>.Failure(new Error("invalid_input",
                $"'{request.Resolution}' is not a valid resolution (allowed: completed, rejected; default completed)."));
        }

        // targetStatus names the effective status — "rejected" for a rejected resolution.
        var targetStatus = resolution == InboxResolution.Completed ? "completed" : "rejected";
        // The flat completed path always sends the literal "completed" rather than the caller's
        // spelling, so a mixed-case input is normalised.
        return await ActAsync(
            action: "resolve",
            targetStatus,
            rawId: request.Id,
            gated: true,
            aggregateAct: (key, scope, ct) => lifecycleService.ResolveAsync(key, resolution, request.Note, scope, ct),
            flatAct: (id, scope, ct) => resolution == InboxResolution.Completed
                ? inboxService.ResolveAsync(scope, id, new ResolveRequest { Resolution = "completed", Notes = request.Note }, ct)
                : inboxService.RejectAsync(scope, id, request.Note, ct),
            cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task<Result<InboxActResponse>> HandleAsync(InboxRejectRequest request, CancellationToken cancellationToken = default) =>
        ActAsync(
            action: "reject",
            targetStatus: "rejected",
            rawId: request.Id,
            gated: true,
            // Aggregate-backed reject has no Domain verb, so rejection resolves via
            // IInboxLifecycleService.ResolveAsync with the Rejected resolution. Flat rows reject through
            // the flat service.
            aggregateAct: (key, scope, ct) => lifecycleService.ResolveAsync(key, InboxResolution.Rejected, request.Note, scope, ct),
            flatAct: (id, scope, ct) => inboxService.RejectAsync(scope, id, request.Note, ct),
            cancellationToken);

    /// <summary>
    /// Resolves the caller, parses the id, applies the workflow guard and (for gated actions) the
    /// approval gate, then runs the aggregate or flat action and shapes the response.
    /// </summary>
    private async Task<Result<InboxActResponse>> ActAsync(
        string action,
        string targetStatus,
        string rawId,
        bool gated,
        Func<string, ScopeContext, CancellationToken, Task<ValraVan.Domain.Inbox.InboxAggregate>> aggregateAct,
        Func<Guid, ScopeContext, CancellationToken, Task<InboxActionResult>> flatAct,
        CancellationToken ct,
        DateTime? deferredUntil = null)
    {
        // Each act runs explicitly as the impersonated agent, never as the MCP bridge caller.
        var scopeResult = InboxAgentScope.Resolve(httpContextAccessor, identityProvider);
        // Identity is resolved before the id is parsed, so a caller without a usable scope gets
        // the scope error even for a malformed id.
        if (scopeResult.IsFailure)
        {
            return Result<InboxActResponse>.Failure(scopeResult.Error);
        }

        var scope = scopeResult.Value;

        // The id must parse as a GUID before any lookup; the raw string is kept for messages and
        // the response.
        if (!Guid.TryParse(rawId, out var id))
        {
            return Result<InboxActResponse>.Failure(new Error("invalid_id",
                $"'{rawId}' is not a valid inbox item id (expected a GUID — use the id field from inbox_list)."));
        }

        // The lookup is scoped to the agent, so an item the agent cannot see is reported exactly
        // like one that does not exist.
        var item = await inboxService.GetByIdAsync(scope, id, ct).ConfigureAwait(false);
        if (item is null)
        {
            return Result<InboxActResponse>.Failure(new Error("not_found",
                $"Inbox item '{rawId}' not found (or not visible to the caller)."));
        }

        // This check runs before the approval gate, so a workflow-bound item is refused as
        // workflow_bound even when the caller could approve it, and even for ungated ack and
        // defer.
        if (item.WorkflowInstanceId.HasValue)
        {
            return Result<InboxActResponse>.Failure(new Error("workflow_bound",
                $"Row is bound to a running workflow; '{targetStatus}' is not allowed. Cancel the workflow first."));
        }

        if (gated)
        {
            var gateDecision = await gate.EvaluateForItemAsync(item, ct).ConfigureAwait(false);
            // Refusal needs both flags: an item that needs no approval passes for any caller, and
            // an approver passes either way.
            if (gateDecision.RequiresApproval && !gateDecision.CallerCanApprove)
            {
                logger.LogInformation(
                    "inbox_{Action}: approval gate refused {ItemId} for agent caller {UserId}",
                    action, rawId, scope.UserId);
                return Result<InboxActResponse>.Failure(new Error(
                    "approval_required",
                    "Approval required: you are not an approver for this item."));
            }
        }

        // An empty or null AggregateKey means a flat row; once the aggregate path is taken, the
        // flat action and the ack status checks below never run for this item.
        if (!string.IsNullOrEmpty(item.AggregateKey))
        {
            // Workflow-engine aggregate — the engine stays sole writer of the aggregate (RFC §9.1.2c).
            try
            {
                var aggregate = await aggregateAct(item.AggregateKey, scope, ct).ConfigureAwait(false);

                logger.LogInformation(
                    "inbox_{Action}: aggregate {Key} → {Status}",
                    action, item.AggregateKey, aggregate.Lifecycle.Status);

                // AlreadyInTargetStatus is always false on the aggregate path, even for a repeated
                // ack, because the aggregate result carries no such flag.
                return Result<InboxActResponse>.Success(
                    new InboxActResponse(rawId, action, targetStatus, AlreadyInTargetStatus: false, DeferredUntil: action == "defer" ? deferredUntil : null));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than shaped into a failure, so the caller sees
                // the cancelled operation instead of a domain error.
                throw;
            }
            catch (AggregateNotFoundException ex)
            {
                // The item was visible to the scoped lookup, but the engine may still not find the
                // aggregate for its key; that case is reported with the same not_found code as a
                // missing item.
                return Result<InboxActResponse>.Failure(new Error("not_found", ex.Message));
            }
            catch (ValraVan.Domain.Inbox.InvalidLifecycleTransitionException ex)
            {
                return Result<InboxActResponse>.Failure(new Error("transition_invalid", ex.Message));
            }
            catch (ValraVan.Domain.Inbox.InboxAggregateConcurrencyException ex)
            {
                // A concurrent write to the same aggregate surfaces as conflict, so the caller can
                // reread the item and try again.
                return Result<InboxActResponse>.Failure(new Error("conflict", ex.Message));
            }
        }

        // Flat row: ack on an already-acknowledged row is a success no-op (AlreadyInTargetStatus); any
        // other transition runs through the flat service and its action-result success flag.
        if (action == "ack")
        {
            // The status compare ignores case, so "Acknowledged" also counts as already in the
            // target status.
            if (string.Equals(item.Status, "acknowledged", StringComparison.OrdinalIgnoreCase))
            {
                return Result<InboxActResponse>.Success(
                    new InboxActResponse(rawId, action, targetStatus, AlreadyInTargetStatus: true));
            }

            // Only terminal statuses are refused here; any other flat status, deferred included,
            // falls through to the flat service's own acknowledge.
            if (string.Equals(item.Status, "completed", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(item.Status, "rejected", StringComparison.OrdinalIgnoreCase))
            {
                return Result<InboxActResponse>.Failure(new Error("action_failed",
                    $"Already {item.Status.ToLowerInvariant()}; cannot transition to {targetStatus}."));
            }
        }

        var flat = await flatAct(id, scope, ct).ConfigureAwait(false);
        // A flat failure with no message of its own falls back to a generic text naming the action
        // and id.
        if (!flat.Success)
        {
            return Result<InboxActResponse>.Failure(new Error("action_failed",
                flat.Error ?? $"Failed to {action} inbox item '{rawId}'."));
        }

        logger.LogInformation("inbox_{Action}: flat item {ItemId} → {Status}", action, rawId, targetStatus);
        // AlreadyInTargetStatus on the flat path comes from the flat service, not from the check
        // made above.
        return Result<InboxActResponse>.Success(
            new InboxActResponse(rawId, action, targetStatus, AlreadyInTargetStatus: flat.AlreadyInTargetStatus));
    }
}
