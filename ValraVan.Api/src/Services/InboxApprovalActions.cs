/*
 * Turns an inbox approve or deny click into a recorded decision, then closes the inbox rows that
 * show that request. DecideAsync requires a decision service and a caller with both a user and a
 * tenant. It builds the decider from the caller's roles and groups, then maps each decision result
 * to a success or a user-facing error. Rows are found by the correlation derived from the request
 * id, in a scope that the injected factory builds from the caller's user and tenant.
 */
using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Models;
using Microsoft.Extensions.Logging;

namespace ValraVan.Api.Services;

/// <summary>
/// Approve/deny of an approval request from the inbox: the decision goes through
/// <see cref="IApprovalDecisionService"/> as the signed-in caller, and once it stands the inbox
/// row projecting that request is closed.
/// </summary>
internal sealed class InboxApprovalActions
{
    private readonly IInboxService _inboxService;
    private readonly IIdentityContext _identity;
    private readonly IApprovalDecisionService? _decisions;
    /// <summary>
    /// Takes (user id, tenant id) in that order, as DecideAsync passes them.
    /// </summary>
    private readonly Func<string, string, ScopeContext> _makeScope;
    private readonly ILogger _logger;

    public InboxApprovalActions(
        IInboxService inboxService,
        IIdentityContext identity,
        IApprovalDecisionService? decisions,
        Func<string, string, ScopeContext> makeScope,
        ILogger logger)
    {
        _inboxService = inboxService;
        _identity = identity;
        _decisions = decisions;
        _makeScope = makeScope;
        _logger = logger;
    }

    public async Task<UiInboxOperationResult> DecideAsync(string requestId, ApprovalStatus decision, CancellationToken ct)
    {
        if (_decisions is null)
            return Fail("Approvals are not available on this server.");
        var userId = _identity.UserId;
        var tenantId = _identity.TenantId;
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(tenantId))
            return Fail("Authentication required.");

        var decider = new ApprovalDecider(userId, tenantId, _identity.Roles, _identity.Groups);
        var outcome = await _decisions.DecideAsync(requestId, decision, decider, ct);
        switch (outcome.Result)
        {
            case ApprovalDecisionResult.Recorded:
                // Any decision other than Approved is reported and noted as Denied: a Denied
                // status gives the row note "Denied" and the message "Denied.".
                var verb = decision == ApprovalStatus.Approved ? "Approved" : "Denied";
                await CloseRowsAsync(requestId, _makeScope(userId, tenantId), verb, ct);
                return new UiInboxOperationResult { Success = true, Message = verb + "." };
            case ApprovalDecisionResult.NotFound:
                return Fail("That approval request is no longer available.");
            case ApprovalDecisionResult.NotOwner:
                return Fail("You are not one of this approval's approvers.");
            case ApprovalDecisionResult.AlreadyResolved:
                // Decided elsewhere (a Telegram tap): its rows close too, as the standing decision.
                await CloseRowsAsync(requestId, _makeScope(userId, tenantId), outcome.PriorStatus?.ToString() ?? "Decided", ct);
                // The caller still gets a failure even though the rows were closed. PriorStatus is
                // lowercased into the text, so Approved reads "already approved"; with no prior
                // status it falls back to "decided".
                return Fail($"This approval was already {outcome.PriorStatus?.ToString().ToLowerInvariant() ?? "decided"}.");
            case ApprovalDecisionResult.Expired:
                return Fail("This approval request has expired.");
            case ApprovalDecisionResult.Forbidden:
                return Fail("You cannot decide this approval.");
            // Any result not matched above is reported as an invalid request.
            default:
                return Fail("Invalid approval request.");
        }
    }

    /// <summary>
    /// A row that fails to close is only logged: the decision has already been recorded.
    /// </summary>
    private async Task CloseRowsAsync(string requestId, ScopeContext scope, string note, CancellationToken ct)
    {
        try
        {
            var rows = await _inboxService.GetByCorrelationAsync(
                scope, InboxApprovalContract.CorrelationFor(requestId), Guid.Empty, ct: ct);
            foreach (var row in rows)
            {
                // A row whose id is not a GUID is skipped and stays open, since closing takes a
                // Guid.
                if (Guid.TryParse(row.Id, out var id))
                    await _inboxService.CloseApprovalRowAsync(scope, id, note, ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Approval {RequestId} decided but its inbox row could not be closed", requestId);
        }
    }

    private static UiInboxOperationResult Fail(string error) => new() { Success = false, Error = error };
}
