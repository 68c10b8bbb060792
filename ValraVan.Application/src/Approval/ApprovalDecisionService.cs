using Dispatch.IO;
using ValraVan.Application.Abstractions.Approval;
using Microsoft.Extensions.Logging;

namespace ValraVan.Application.Approval;

/// <summary>
/// THE routine for deciding an approval: the tenant guard, the Decider's eligibility, lazy expiry
/// and a claim-once transition out of Pending, followed by the signal and a best-effort
/// ApprovalDecided event. The identity inside the Decider is what every caller supplies.
/// </summary>
public sealed class ApprovalDecisionService : IApprovalDecisionService
{
    private readonly IApprovalRequestStore _store;
    private readonly IApprovalSignal _signal;
    private readonly IEventBus _bus;
    private readonly ILogger<ApprovalDecisionService> _logger;

    public ApprovalDecisionService(
        IApprovalRequestStore store,
        IApprovalSignal signal,
        IEventBus bus,
        ILogger<ApprovalDecisionService> logger)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _signal = signal ?? throw new ArgumentNullException(nameof(signal));
        _bus = bus ?? throw new ArgumentNullException(nameof(bus));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<ApprovalDecisionOutcome> DecideAsync(
        string requestId, ApprovalStatus decision, ApprovalDecider decider, CancellationToken ct = default)
    {
        // A blank or whitespace id, user or tenant is refused before any store read, so a
        // malformed call never reveals whether a request exists.
        if (string.IsNullOrWhiteSpace(requestId) || decider is null
            || string.IsNullOrWhiteSpace(decider.UserId) || string.IsNullOrWhiteSpace(decider.TenantId))
            return new ApprovalDecisionOutcome(ApprovalDecisionResult.BadRequest);

        var approval = await _store.GetAsync(requestId, ct).ConfigureAwait(false);
        if (approval is null) return new ApprovalDecisionOutcome(ApprovalDecisionResult.NotFound);

        // The tenant guard comes first (I3): the row's tenant IS the authority boundary.
        if (!string.Equals(approval.TenantId, decider.TenantId, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "Approval {RequestId} decision from a DIFFERENT TENANT (caller={Caller}/{CallerTenant}, owner={Owner}/{OwnerTenant}) — refused",
                requestId, decider.UserId, decider.TenantId, approval.UserId, approval.TenantId);
            // The outcome still carries the row and its status; callers must not expose it across
            // tenants without their own check.
            return new ApprovalDecisionOutcome(ApprovalDecisionResult.Forbidden, approval, approval.Status);
        }

        // Eligibility. An addressed row retires the legacy "raiser only" rule entirely
        // (ADR-0029 Revised §3) and answers to its targets, with the raiser separation
        // refusing before the target match. A legacy row — empty targets — evaluates
        // byte-for-byte as before.
        {
            var ineligible = Ineligible(approval, decider);
            if (ineligible is { } denied)
                return new ApprovalDecisionOutcome(denied, approval, approval.Status);
        }

        // Eligibility runs before the status check, so an ineligible caller gets Forbidden or
        // NotOwner rather than learning the row is already resolved.
        if (approval.Status != ApprovalStatus.Pending)
            return new ApprovalDecisionOutcome(ApprovalDecisionResult.AlreadyResolved, approval, approval.Status);

        // Lazy expiry (D1): expiry is checked HERE, when a decision arrives, and the row is
        // moved to Expired instead of being decided.
        if (approval.ExpiresAt < DateTime.UtcNow)
        {
            // The expired path writes no decided-at time and no actor, so the row records no
            // decider even though the event names the caller.
            await _store.UpdateStatusAsync(requestId, ApprovalStatus.Expired, null, null, ct).ConfigureAwait(false);
            await _signal.PublishAsync(requestId, ApprovalStatus.Expired, ct).ConfigureAwait(false);
            await PublishDecidedAsync(requestId, ApprovalStatus.Expired, decider.UserId, decider.TenantId, approval.Action, ct).ConfigureAwait(false);
            // The previous status is reported as Pending because expiry only happens on a row that
            // was still Pending.
            return new ApprovalDecisionOutcome(ApprovalDecisionResult.Expired, approval, ApprovalStatus.Pending);
        }

        // The decision itself (I2): only one Pending→terminal transition may win.
        if (!await _store.TryClaimDecisionAsync(requestId, ct).ConfigureAwait(false))
        {
            // The row is re-read after a lost claim so the outcome reports the winner's status; if
            // it vanished meanwhile the stale row is returned instead.
            var current = await _store.GetAsync(requestId, ct).ConfigureAwait(false);
            _logger.LogInformation(
                "Approval {RequestId}: {Actor} lost the decision race; it is already {Status}",
                requestId, decider.UserId, current?.Status);
            return new ApprovalDecisionOutcome(ApprovalDecisionResult.AlreadyResolved, current ?? approval, current?.Status ?? approval.Status);
        }

        // Store update, signal and event run in that order; only the event publish swallows
        // faults, so a store or signal fault propagates after the claim is taken.
        await _store.UpdateStatusAsync(requestId, decision, DateTime.UtcNow, decider.UserId, ct).ConfigureAwait(false);
        await _signal.PublishAsync(requestId, decision, ct).ConfigureAwait(false);
        await PublishDecidedAsync(requestId, decision, decider.UserId, decider.TenantId, approval.Action, ct).ConfigureAwait(false);

        _logger.LogInformation(
            "Approval {RequestId} decided {Decision} by {Actor} (tenant {Tenant}) action={Action}",
            requestId, decision.ToString().ToLowerInvariant(), decider.UserId, decider.TenantId, approval.Action);
        // Previous status is always Pending here, since a non-Pending row returned AlreadyResolved
        // earlier.
        return new ApprovalDecisionOutcome(ApprovalDecisionResult.Decided, approval, ApprovalStatus.Pending);
    }

    /// <summary>
    /// Eligibility denial, or null when the Decider is eligible. An addressed row retires
    /// the legacy raiser-only rule entirely (ADR-0029 Revised §3): the raiser separation
    /// refuses self-approval unless the row allows it, and any matching target admits.
    /// A legacy row — not target-addressed — admits only its raiser.
    /// </summary>
    private ApprovalDecisionResult? Ineligible(ApprovalRequest approval, ApprovalDecider decider)
    {
        // Legacy rows ignore AllowSelfApproval and targets: only an ordinal match on the raiser's
        // user id admits.
        if (!approval.IsTargetAddressed)
        {
            if (string.Equals(approval.UserId, decider.UserId, StringComparison.Ordinal))
                return null;

            _logger.LogWarning(
                "Approval {RequestId} decision from a non-owner (caller={Caller}, owner={Owner}) — refused",
                approval.RequestId, decider.UserId, approval.UserId);
            return ApprovalDecisionResult.Forbidden;
        }

        // Self-approval: refused whenever the effect says the raiser may not be its own approver.
        if (!approval.AllowSelfApproval && string.Equals(approval.UserId, decider.UserId, StringComparison.Ordinal))
        {
            _logger.LogWarning(
                "Approval {RequestId} refused: {Caller} raised it, and the effect does not allow self-approval",
                approval.RequestId, decider.UserId);
            // Self-approval and an unmatched target both map to NotOwner, while the legacy
            // non-owner case maps to Forbidden.
            return ApprovalDecisionResult.NotOwner;
        }

        // Addressed targets — a Decider matching none of them is refused.
        if (decider.MatchesAny(approval.Targets))
            return null;

        _logger.LogWarning(
            "Approval {RequestId} refused: {Caller} matches none of [{Targets}] (roles=[{Roles}] groups=[{Groups}])",
            approval.RequestId, decider.UserId,
            string.Join(", ", approval.Targets),
            string.Join(", ", decider.Roles),
            string.Join(", ", decider.Groups));
        return ApprovalDecisionResult.NotOwner;
    }

    /// <summary>
    /// The decision is DURABLE whether or not this best-effort event lands: a publish
    /// fault is logged and swallowed, while a cancellation is rethrown.
    /// </summary>
    private async Task PublishDecidedAsync(
        string requestId, ApprovalStatus status, string actorUserId, string actorTenantId, string action, CancellationToken ct)
    {
        try
        {
            await _bus.PublishAsync(
                new ApprovalDecided(requestId, status.ToString().ToLowerInvariant(), actorUserId, actorTenantId, action),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation must escape so a cancelled request is not logged as a publish fault.
            throw;
        }
        catch (Exception ex)
        {
            // Any other fault is swallowed: the status is already stored and signalled, so failing
            // here would misreport a completed decision.
            _logger.LogWarning(ex, "ApprovalDecided publish failed for {RequestId}; sweeper will recover", requestId);
        }
    }
}
