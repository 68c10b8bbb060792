using ValraVan.SharedKernel.Approvals;

namespace ValraVan.Application.Abstractions.Approval;

/// <summary>
/// The shared, non-blocking RAISE half of the approval flow -- the symmetric counterpart
/// of <see cref="IApprovalSignal"/> (which is the blocking AWAIT half) and
/// <see cref="IApprovalDecisionService"/> (which is the DECIDE half), all held on the
/// single instance <c>ValraVanBridgeBootstrap</c> constructs and wires as the
/// action's <c>DangerousActionApprover</c>.
///
/// Extracted from the channel-approval service's subsystem. Delegates the mechanical
/// steps -- raise-time attribution to the approval audit, persist the pending
/// <see cref="ApprovalRequest"/>, and deliver the soft-addressed two-option notification
/// -- to the channel-approval service.
///
/// Rate limiting wraps the raise call: the shared limiter allows 3 raises per (tenant,
/// user, action) within 15 minutes.</summary>
public interface IApprovalCoordinator
{
    /// <summary>
    /// Passes through the throttle first; a Throttled or NoEligibleApprover result leaves nothing
    /// persisted for the caller to wait on.
    /// </summary>
    Task<ApprovalRaiseOutcome> RaiseAsync(ApprovalRaiseSpec spec, CancellationToken ct = default);

    /// <summary>The shared AWAIT half: block on the record store's IApprovalSignal for
    /// up to <paramref name="wait"/>. Extracted from the action's RunApprovalAsync so
    /// the channel-approval service and any other approval surface resolve in-session via the SAME
    /// primitive and the approval audit's own prompt mechanism (NOT a second
    /// SmsStepUpConsent prompt -- the approver-response double-prompt that
    /// originally stranded this flow: the consent step's SMS reply-match let
    /// "y"/"n"/"release"/"deny" fall through to inference, so the approval audit's own
    /// blocking prompt never ran). On a post-decision resume, records the one-time
    /// "released" SMS mint and surfaces the resolution to the caller.</summary>
    Task<ApprovalAwaitOutcome> AwaitDecisionAsync(
        string requestId,
        TimeSpan wait,
        string consentUserId,
        string tokenPlugin,
        string tokenOp,
        string correlationId,
        CancellationToken ct = default);
}

/// <summary>
/// Shared eligibility resolver for approver targets a pending request can be
/// addressed to. Turns the approver-target set into eligible PrincipalAccess IDs
/// against ValraVan.Kernel's roster/role/credential resolvers -- the in-process
/// sibling of PrincipalResolutionService, with no HTTP self-loop (design decision #1
/// in the bus design: the old /resolve-approvers endpoint was a same-process loopback
/// storage emulation and was removed).
///
/// The core is pure-local Kernel library data: no network I/O is involved. Principals
/// that exist only in the central directory do not surface here because they are not in
/// the roster.
///
/// Outcomes: SomeoneIsEligible (at least one approver resolved); NoOneIsEligible (the
/// lookup ran and returned zero users -- a definite "this request can never be
/// approved", so the caller must fail closed rather than despatch an un-actionable
/// request); Undeterminable (declaring tenant ambiguous, or plumbing threw and the
/// typed Kernel read seams were unwired) -- callers fall back to day-one behavior so
/// local/dev use keeps working. an empty but real roster is NoOneIsEligible, not
/// Undeterminable.
///
/// NOTE: this type structurally mirrors — but does NOT share a type with —
/// <c>ValraVan.Plugin.Abstractions.Bridge.Approval.ApproverEligibility</c>, the
/// resolver result the typed-command approval path returns on
/// <c>ApprovalContext.ApproverEligibility</c>. The approval path maps the
/// plugin-abstractions value into this Application value at its own seam
/// (its GetRequiredService&lt;IApproverDirectory&gt; adapts to
/// its GetRequiredService&lt;IPrincipalResolutionService&gt;), so the
/// coordinator's outcome contract is unchanged.</summary>
public enum ApproverEligibility
{
    /// <summary>At least one approver resolved.</summary>
    SomeoneIsEligible = 0,

    /// <summary>The lookup ran and returned zero approvers: a definite
    /// "this request can never be approved", so the caller fails closed
    /// ("no eligible approver") rather than despatching an un-actionable
    /// request and stalling the caller for the full wait window.</summary>
    NoOneIsEligible = 1,

    /// <summary>Tenant ambiguous, or the roster/directory path threw. Callers
    /// fall back to day-one behavior -- dispatch to the target exactly as
    /// before the resolver existed -- rather than blocking, so detection
    /// ambiguity never regresses the no-alternate-approver path and
    /// local/dev use (where neither path is wired) keeps working.</summary>
    Undeterminable = 2,

    Eligible = SomeoneIsEligible,
    NoEligibleApprover = NoOneIsEligible,
    Nobody = NoOneIsEligible,
    Indeterminate = Undeterminable,
}
