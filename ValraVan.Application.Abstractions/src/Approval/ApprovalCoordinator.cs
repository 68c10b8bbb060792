using ValraVan.SharedKernel.Approvals;

namespace ValraVan.Application.Abstractions.Approval;

/// <summary>
/// Outcome of a raise; every value except Delivered means the caller must not block waiting for a
/// decision.
/// </summary>
public enum ApprovalRaiseResult
{
    /// <summary>An approval request was persisted, a decision signal is awaitable, and
    /// a notification WAS sent over at LEAST one channel route.</summary>
    Delivered,
    /// <summary>No notification route — persisted but no channel delivered — so the
    /// caller must not block waiting. NOTE (C-1): notification's
    /// <c>ApprovalRequestChannel</c> INCLUDES the tenant's registered default channel,
    /// so a tenant WITH notifications configured is Delivered, not NoChannel. NoChannel
    /// means the notification service is unconfigured or has no channel route at all
    /// (the /raise &lt;bus channel-dispatch&gt; caller).</summary>
    NoChannel,
    /// <summary>Rate-limited: 3 raises for the same (tenant, user, action) within
    /// 15 minutes. Caller should fail-closed with "rate-limited".</summary>
    Throttled,
    /// <summary>A multi-user or role target resolved to zero eligible approvers (per
    /// the <see cref="IApproverDirectory"/>), so dispatching it would leave a pending
    /// request no one can ever approve, stalling the caller for the full wait window.
    /// The coordinator returns this BEFORE persisting or dispatching — nothing is
    /// despatched, so no-one is paged for a request they could never satisfy. Mirrors
    /// the SMS raise handler's two up-front guards (resolver presence and zero eligible
    /// approvers) and the PDF raise handler's own pre-dispatch eligibility check, so
    /// every raise path — channel approval, SMS trust, typed command — carries the same
    /// guarantee. Caller should fail-closed with a "no eligible approver" reason.</summary>
    NoEligibleApprover,
    Raised = Delivered,
    NoChannelAvailable = NoChannel,
    AllChannelsFailed = NoChannel,
    UnasssignableApprovers = NoEligibleApprover,
}

/// <summary>
/// Pending is the only state a decision may move from; Approved, Denied and Expired are terminal.
/// </summary>
public enum ApprovalStatus { Pending, Approved, Denied, Expired, Rejected = Denied, TimedOut = Expired }

public interface IApprovalRequestStore
{
    Task SaveAsync(ApprovalRequest request, CancellationToken ct = default);
    Task<ApprovalRequest> GetAsync(string requestId, CancellationToken ct = default);
    /// <summary>
    /// Returns request ids only; callers load each full record through GetAsync.
    /// </summary>
    Task<IReadOnlyList<string>> GetActiveForUserAsync(string userId, string tenantId, CancellationToken ct = default);

    /// <summary>
    /// Writes the decision fields; run it only after TryClaimDecisionAsync returned true, or two
    /// deciders can both record a decision.
    /// </summary>
    Task UpdateStatusAsync(
        string requestId,
        ApprovalStatus status,
        DateTime? approvedAt = null,
        string decidedBy = null,
        CancellationToken ct = default);

    /// <summary>
    /// First-write-wins decision fence. Atomically claims the right to record the single
    /// decision for a request and returns exactly ONE true to exactly ONE caller among
    /// any number of concurrent Approved/Denied decisions for the same requestId.
    ///
    /// This closes the TOCTOU the coordinator previously had: it read
    /// Status==Pending, then ran a non-atomic read-modify-write
    /// (FirstOrDefault -> mutate -> Upsert), which two concurrent decisions both won.
    /// That made the Status-predicate-atomicity guarantee hold for Expired/Approved
    /// but not for the double-Denied race.
    ///
    /// With the claim in place the contract is: of N concurrent Deny/Deny (or
    /// Approved/Denied) races for one requestId, exactly one caller's TryClaimDecisionAsync
    /// returns true; the rest return false and the coordinator surfaces AlreadyResolved
    /// without publishing. The store MUST implement this atomically (e.g., a Redis
    /// SET NX on a decision key, or a Mongo compare-and-set on a Decided flag) -- a
    /// caller-side read followed by a non-atomic write reintroduces the race by design.
    ///
    /// Returns false when the request has no row, or when the decision has already been
    /// recorded by another caller.
    /// </summary>
    Task<bool> TryClaimDecisionAsync(string requestId, CancellationToken ct = default);
}

/// <summary>
/// A request addressed to a role name resolves to every user holding that
/// role (up to <c>ValraVanBridgeOptions.MaxRolePrincipals</c>); deciding it claims
/// the single-winner fence for that request, so one decider's approve/deny fences
/// every other role-principal's queued approval. Consequence -- a role target is a
/// pool whose qualifying property is membership of a role, not per-principal identity,
/// so "any one of them decides" is intended fan-out, not a confused-deputy bug. State
/// the consequence, don't hide it: two coordinator invariants follow directly. (1) Raise-time
/// attribution stamps exactly one CreatedBy, recomputed on an SSE swap, but a role
/// request was never raiser-qualified to begin with. (2) Deny-mints-revoke stamps the
/// decider as the minted handle's owner, recomputed on every decision attempt, so
/// after an SSE swap the displaced raiser's minted handle re-binds to whoever is
/// holding the winning SSE at decision time, and a handle minted by a deny that then
/// recorded AlreadyResolved is NOT revoked and remains live. The fence only ever
/// guarantees one decider records per request, that's it.
/// </summary>
public interface IApprovalDecisionService
{
    /// <summary>
    /// Only a Recorded result means this caller's decision stood; AlreadyResolved means another
    /// decider won the fence and nothing was published.
    /// </summary>
    Task<ApprovalDecisionOutcome> DecideAsync(
        string requestId,
        ApprovalStatus decision,
        ApprovalDecider decider,
        CancellationToken ct = default);
}

/// <summary>
/// Every value except Recorded leaves the stored request unchanged for this caller.
/// </summary>
public enum ApprovalDecisionResult
{
    Recorded,
    NotFound,
    NotOwner,
    NotEligible = NotOwner,
    AlreadyResolved,
    Expired,
    Invalid,
    /// <summary>Wrong tenant, or a non-owner deciding a request that names no targets.</summary>
    Forbidden,
    Decided = Recorded,
    Applied = Recorded,
    BadRequest = Invalid,
    MissingRequestId = Invalid,
    WrongTenant = Forbidden,
    AlreadyDecided = AlreadyResolved,
}

/// <summary>
/// Publish wakes any waiter on the same requestId; WaitAsync returns null when the timeout passes
/// with no decision.
/// </summary>
public interface IApprovalSignal
{
    Task PublishAsync(string requestId, ApprovalStatus status, CancellationToken ct = default);
    Task<ApprovalStatus?> WaitAsync(string requestId, TimeSpan timeout, CancellationToken ct = default);
}
