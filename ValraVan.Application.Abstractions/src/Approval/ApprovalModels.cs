using ValraVan.SharedKernel.Approvals;

namespace ValraVan.Application.Abstractions.Approval;

/// <summary>
/// A pending (or resolved) human-approval challenge for one gated action, behind one
/// challenge id — used by the <c>grid.security.approval.request</c> flow. This is a domain
/// type, deliberately separate from the security-assessment
/// <c>ValraVan.SharedKernel.Assessment.ApprovalRequest</c>.
/// </summary>
public sealed record ApprovalRequest
{
    /// <summary>
    /// ApprovalDecided refers back to the request by this id, not by ChallengeId, so the two must
    /// not be swapped when a decision is matched to its request.
    /// </summary>
    public required string RequestId { get; init; }
    /// <summary>
    /// UserId is the requester, which decides whether self-approval applies when AllowSelfApproval
    /// is false.
    /// </summary>
    public required string UserId { get; init; }
    public required string TenantId { get; init; }
    public required string ChallengeId { get; init; }
    public required string Prompt { get; init; }
    /// <summary>The gated action this approval releases (e.g. an HTTP method), carried through
    /// to <see cref="ApprovalDecided"/> so the consumer can edge-trigger.</summary>
    public required string Action { get; init; }
    public required DateTime CreatedAt { get; init; }
    public required DateTime ExpiresAt { get; init; }
    /// <summary>
    /// A new request starts pending unless the initializer sets another status; DecidedBy stays
    /// null until it changes.
    /// </summary>
    public ApprovalStatus Status { get; init; } = ApprovalStatus.Pending;
    public DateTime? ApprovedAt { get; init; }
    /// <summary>Who approved or disapproved the request; set when it is decided. Null while pending.</summary>
    public string? DecidedBy { get; init; }

    /// <summary>
    /// Who may decide this request, as evaluable targets (role / user / group) OR'd against an
    /// approver's memberships by <see cref="ApprovalDecider.MatchesAny(IReadOnlyList{ApproverTarget})"/>.
    /// Empty = not target-addressed (the <i>DM-addressed response</i>): anyone who can reach the
    /// per-user approval stream may decide.
    /// </summary>
    public IReadOnlyList<ApproverTarget> Targets { get; init; } = Array.Empty<ApproverTarget>();

    /// <summary>True when this request carries targets — it is a target-addressed workflow
    /// assignment rather than a plain DM-addressed security response.</summary>
    public bool IsTargetAddressed => Targets.Count > 0;

    /// <summary>
    /// Whether the requester may approve their OWN assignment. False by default: a
    /// target-addressed approval is an independent review, so the approver must be someone
    /// other than the requester. Ignored for non-target-addressed requests.
    /// </summary>
    public bool AllowSelfApproval { get; init; }

    /// <summary>
    /// The chat the prompt routes to. Optional: null means no specific chat.
    /// </summary>
    public long? ChatId { get; init; }
}

/// <summary>
/// An approve-or-disapprove decision on an <see cref="ApprovalRequest"/> identified by its
/// <see cref="RequestId"/> (never a challenge) — one consumable event.
/// </summary>
public sealed record ApprovalDecided(string RequestId, string Status, string ActorUserId, string ActorTenantId, string Action = "");

/// <summary>
/// The identity a target gate is evaluated against: who is deciding, and the memberships the
/// target kinds match on (matching adds no identity type beyond these).
/// </summary>
/// <param name="Roles">Roles the decider holds in the approval's tenant; used for <see cref="ApproverTargetType.Role"/> targets.</param>
/// <param name="Groups">Groups the decider belongs to; used (after <see cref="ApproverTargets.NormalizeGroup"/>) for <see cref="ApproverTargetType.Group"/> targets.</param>
public sealed record ApprovalDecider(
    string UserId,
    string TenantId,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Groups)
{
    /// <summary>
    /// An identity with no roles and no groups: no role or group target matches it; user
    /// targets still match on <see cref="UserId"/>.
    /// </summary>
    public static ApprovalDecider WithoutMemberships(string userId, string tenantId)
        => new(userId, tenantId, Array.Empty<string>(), Array.Empty<string>());

    /// <summary>Whether this decider satisfies a single target.</summary>
    public bool Matches(ApproverTarget target)
    {
        // A null target throws instead of returning false, so a malformed target list fails loudly
        // rather than silently denying.
        ArgumentNullException.ThrowIfNull(target);
        // Each kind compares ordinally, so case matters for roles and users. An empty UserId never
        // matches, even against an empty user target. Groups are normalized on both sides before
        // comparing. Any target type not listed falls through to false, so it denies rather than
        // throws.
        return target.Type switch
        {
            ApproverTargetType.Role => Roles.Contains(target.Value, StringComparer.Ordinal),
            ApproverTargetType.UserId => !string.IsNullOrEmpty(UserId) && string.Equals(UserId, target.Value, StringComparison.Ordinal),
            ApproverTargetType.Group => Groups.Any(g => string.Equals(ApproverTargets.NormalizeGroup(g), ApproverTargets.NormalizeGroup(target.Value), StringComparison.Ordinal)),
            _ => false,
        };
    }

    /// <summary>Whether this decider satisfies any of the targets.</summary>
    public bool MatchesAny(IReadOnlyList<ApproverTarget> targets)
    {
        // A null list throws; only an empty list means no targets.
        ArgumentNullException.ThrowIfNull(targets);
        // An empty list yields false. A caller must check IsTargetAddressed first, or a
        // DM-addressed request with no targets would reject every decider.
        return targets.Any(Matches);
    }
}

/// <summary>
/// Inputs for <see cref="IApprovalService.RaiseAsync"/>, bundled as a parameter object. No
/// behaviour.
/// </summary>
/// <param name="UserId">The requester's user id.</param>
/// <param name="TenantId">The requester's tenant.</param>
/// <param name="Prompt">Human-readable description of the gated command.</param>
/// <param name="Action">The gated action this approval releases.</param>
/// <param name="Validity">How long the challenge and the pending request live.</param>
/// <param name="Approvers">
/// Who may decide. Empty/null = not target-addressed (the DM-addressed response). Non-empty =
/// target-addressed.
/// </param>
/// <param name="AllowSelfApproval">True permits the requester to approve their own target-addressed
/// request.</param>
public sealed record ApprovalRaiseSpec(
    string UserId,
    string TenantId,
    string Prompt,
    string Action,
    TimeSpan Validity,
    IReadOnlyList<ApproverTarget>? Approvers = null,
    bool AllowSelfApproval = false);
