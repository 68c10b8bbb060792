using ValraVan.Application.Abstractions.Approval;
using ValraVan.Application.Abstractions.Inbox;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel.Approvals;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Inbox;

/// <summary>
/// Lands an approval request in the submitter's (or the named approvers')
/// inbox — the path that works where chat push doesn't: IoT, batch flows and
/// machine-to-machine operations have no chat link to prompt.
///
/// <para>
/// Delivery never raises — a failure is logged and reads as "not delivered".
/// </para>
/// </summary>
public sealed class InboxApprovalNotifier : IApprovalNotifier
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<InboxApprovalNotifier> _logger;

    public InboxApprovalNotifier(
        IServiceScopeFactory scopeFactory,
        ILogger<InboxApprovalNotifier> logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string ChannelKey => "inbox";

    /// <summary>
    /// When the command named an approver, this channel lands the request in
    /// that approver's queue instead of back at the submitter.
    /// </summary>
    public bool CanAddressApprovers => true;

    /// <summary>
    /// Returns false, and never throws, when the submitter's user or tenant is blank or when any
    /// step fails. A failure includes cancellation through ct.
    /// </summary>
    public async Task<bool> DeliverAsync(ApprovalRequest request, CancellationToken ct = default)
    {
        // The inbox is a surface, not an approver — no user means no row to land.
        if (string.IsNullOrWhiteSpace(request.UserId) || string.IsNullOrWhiteSpace(request.TenantId))
        {
            // This check applies to target-addressed requests too, so naming approvers does not
            // get past a blank submitter user or tenant.
            return false;
        }

        // The try covers scope creation and producer resolution as well as the emit, so a failure
        // there also reads as "not delivered".
        try
        {
            // Correlation id derived from the request id, so the row can be
            // found again for this exact request.
            var draft = new InboxItemDraft
            {
                Title = "Approval requested: " + request.Action,
                Summary = request.Prompt,
                ContentType = "approval",
                Priority = "high",
                Source = "system",
                SourceId = InboxApprovalContract.CorrelationFor(request.RequestId),
                CorrelationId = InboxApprovalContract.CorrelationFor(request.RequestId),
                Category = "approval",
                Tags = ["approval-request"],
                OperationParameters = new Dictionary<string, string>
                {
                    ["approvalRequestId"] = request.RequestId,
                },
                ExpiresAt = request.ExpiresAt, // deadline chip on the card
            };

            // Each delivery gets its own scope, so the producer and anything scoped behind it live
            // only for this call.
            using var scope = _scopeFactory.CreateScope();
            var producer = scope.ServiceProvider.GetRequiredService<IInboxProducer>();

            // Who is the command asking? Everyone there, if more than one.
            if (request.IsTargetAddressed)
            {
                // All targets go in one emit and share a single row, not one row per approver.
                var targets = request.Targets.Select(t => t.ToString()).ToArray();
                await producer.EmitToApproversAsync(request.TenantId, targets, draft, ct)
                    .ConfigureAwait(false);

                _logger.LogInformation(
                    "Approval {RequestId} delivered to the inbox as a shared row for [{Targets}] (action {Action})",
                    request.RequestId, string.Join(", ", targets), request.Action);
                // Returning here means a target-addressed request never also lands in the
                // submitter's inbox.
                return true;
            }

            var scopeCtx = new ScopeContext
            {
                UserId = request.UserId,
                TenantId = request.TenantId,
            };

            await producer.EmitAsync(scopeCtx, draft, ct).ConfigureAwait(false);

            _logger.LogInformation(
                "Approval {RequestId} delivered to inbox for user {UserId} (action {Action})",
                request.RequestId, request.UserId, request.Action);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Inbox approval delivery failed for request {RequestId} (user {UserId})",
                request.RequestId, request.UserId);
            return false;
        }
    }
}
