namespace ValraVan.SharedKernel;

/// <summary>
/// Standard error codes for the platform
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// These strings are sent over the wire and compared by consumers, so renaming any value breaks
    /// callers that switch on it.
    /// </summary>
    public const string NotFound = "not_found";
    public const string Validation = "validation";
    public const string Conflict = "conflict";
    public const string Concurrency = "concurrency";
    public const string AuthRequired = "auth_required";
    public const string Forbidden = "forbidden";
    public const string InternalError = "internal_error";
    public const string ConnectionError = "connection_error";
    public const string Timeout = "timeout";

    // ── Environment.* error discriminators ──
    public const string NoTenant = "no_tenant";
    /// <summary>
    /// The Environment codes are narrower than Validation: each one names the kind of input that
    /// was refused.
    /// </summary>
    public const string InvalidInput = "invalid_input";
    public const string InvalidId = "invalid_id";
    public const string InvalidRequest = "invalid_request";
    public const string InvalidRule = "invalid_rule";
    public const string InvalidOp = "invalid_op";
    public const string LimitExceeded = "limit_exceeded";
    public const string TemplateNotFound = "template_not_found";

    // ── Forms.* error discriminators ──
    // NOT the same seam as ErrorCodes.Validation (a generic input shape error): each code below
    // names a specific, caller-actionable fault. All snake_case lowercase, otp_ prefix for the
    // challenge-path codes.
    /// <summary>The requesting human has no member record in the target tenant.</summary>
    public const string ActorMissing = "actor_missing";
    /// <summary>The step's assignment doesn't name the requesting human, or the step doesn't
    /// exist at all.</summary>
    public const string StepNotOpen = "step_not_open";
    /// <summary>The transition is not in the target form version's set of transitions.</summary>
    public const string TransitionInvalid = "transition_invalid";
    /// <summary>The requester-cancel transition isn't one the target form version's workflow
    /// actually allows.</summary>
    public const string CancelInvalid = "cancel_invalid";
    /// <summary>A one-time-password challenge has been issued and must be answered.</summary>
    public const string OtpRequired = "otp_required";
    /// <summary>Any OTP-redemption failure (wrong code, expired, locked, already-consumed, challenge
    /// unknown) — one code, so the gate can't be treated as an existence/lockout oracle by response
    /// shape alone.</summary>
    public const string OtpInvalid = "otp_invalid";
    /// <summary>A role/group approver descriptor resolved to zero members.</summary>
    public const string EmptyApprovers = "empty_approvers";
    /// <summary>The document is already bound to a workflow or an open form-linked request.</summary>
    public const string WorkflowBound = "workflow_bound";
    /// <summary>The document being acted on has an attachable approval request that must be
    /// decided and actioned first — distinct from <see cref="ActionFailed"/>.</summary>
    public const string ApprovalRequired = "approval_required";
    /// <summary>A plugin-op dispatch failed.</summary>
    public const string ActionFailed = "action_failed";
    /// <summary>A version action was refused.</summary>
    public const string VersionActionRefused = "version_action_refused";
    /// <summary>A <c>Documents.Version.*</c> tool was called for a document whose schema has no
    /// versioning ledger. Distinct from <see cref="VersionActionRefused"/>: this is a schema
    /// configuration fact, not a per-call authority failure, and distinct from <see cref="NotFound"/>
    /// — the document exists, the schema just doesn't ask.</summary>
    public const string NoLedger = "no_ledger";

    // ── Documents.Version.Branch.* error discriminators ──

    /// <summary>
    /// <c>Branch.Open</c> named a line that already exists on this document. Opening a line is
    /// creating it: two callers racing to claim the same name must not both succeed and silently
    /// become two histories.
    /// </summary>
    public const string LineExists = "line_exists";

    /// <summary>
    /// A major line already exists where a new one was requested.
    /// </summary>
    public const string MajorLineExists = "major_line_exists";

    // ── Documents.Version.Draft.* error discriminators ─────────────

    /// <summary>
    /// An unsupported or disallowed versioning policy was named. Distinct from a malformed-body
    /// <see cref="Validation"/>.
    /// </summary>
    public const string InvalidVersioningPolicy = "invalid_versioning_policy";

    /// <summary>
    /// A major version bump was requested; it is reserved and not supported, and the code says so
    /// rather than failing as an unknown request.
    /// </summary>
    public const string MajorBumpNotSupported = "major_bump_not_supported";

    /// <summary>
    /// Graph codes are split by stage (build, save, unlink) so a failure shows which step went
    /// wrong.
    /// </summary>
    public const string GraphError = "graph_error";
    public const string GraphBuildError = "graph_build_error";
    public const string GraphSaveError = "graph_save_error";
    public const string UnlinkError = "unlink_error";

    // ── Memory.* error discriminators ──
    public const string LinkError = "link_error";
    /// <summary>
    /// Each Memory operation has its own error code, so the code alone tells which operation
    /// failed.
    /// </summary>
    public const string TraverseError = "traverse_error";
    public const string StatsError = "stats_error";
    public const string EmbeddingError = "embedding_error";
    /// <summary>
    /// Both EmbeddingError and EmbedError exist with different values, so each must be kept exactly
    /// as it is.
    /// </summary>
    public const string EmbedError = "embed_error";
    public const string LandscapeError = "landscape_error";
    public const string ForgetError = "forget_error";

    /// <summary>
    /// ClaimFailed sits apart from the session group; its value is separate from ReclaimFailed.
    /// </summary>
    public const string ClaimFailed = "claim_failed";

    // ── Memory.Session.* error discriminators ──
    public const string ReclaimFailed = "reclaim_failed";
    /// <summary>
    /// PhaseNotReady is a state refusal, distinct from a malformed request.
    /// </summary>
    public const string PhaseNotReady = "phase_not_ready";

    // ── Memory.Focus.* error discriminators ──
    public const string FocusDecideInvalid = "focus_decide_invalid";
    /// <summary>
    /// Each Focus operation has its own invalid code, so a caller can tell which operation rejected
    /// the input.
    /// </summary>
    public const string FocusElectInvalid = "focus_elect_invalid";
    public const string FocusQuorumInvalid = "focus_quorum_invalid";
    public const string InvalidState = "invalid_state";
    public const string EmptyFocus = "empty_focus";

    // Resources.* and Performance.* metrics probes.
    public const string ResourcesError = "resources_error";
    /// <summary>
    /// Metrics probe failures get their own codes so they are not mixed up with InternalError.
    /// </summary>
    public const string PerformanceError = "performance_error";

    // -- Lifecycle.* error discriminators ---------------------------------------
    public const string LifecycleStateMismatch = "lifecycle_state_mismatch";
    /// <summary>
    /// LifecycleEffectFailed is distinct from LifecycleEffectThrew below; the two values must not
    /// be merged.
    /// </summary>
    public const string LifecycleEffectFailed = "lifecycle_effect_failed";
    // Hook-effect error codes are deliberately distinct so an operator can tell the
    // ways a fire can go wrong apart from each other.
    public const string LifecycleIllegalTransition = "lifecycle_illegal_transition";
    public const string LifecycleAdapterNotFound = "lifecycle_adapter_not_found";
    public const string LifecycleGuardRejected = "lifecycle_guard_rejected";
    public const string LifecycleValidationBlocked = "lifecycle_validation_blocked";
    public const string LifecycleEffectThrew = "lifecycle_effect_threw";
    public const string LifecycleWebhookNoUrl = "lifecycle_webhook_no_url";
    public const string LifecycleWebhookFailed = "lifecycle_webhook_failed";
    public const string LifecycleSetFieldNoField = "lifecycle_setfield_no_field";

    // -- Lifecycle action-button error discriminators -------------------------
    public const string LifecycleActionOrphaned = "lifecycle_action_orphaned";
    /// <summary>
    /// The action-button codes describe the state of the button's configuration, separate from the
    /// hook-fire codes above.
    /// </summary>
    public const string LifecycleSchemeNotFound = "lifecycle_scheme_not_found";
    public const string LifecycleFormInvalid = "lifecycle_form_invalid";
    public const string LifecycleBatchAborted = "lifecycle_batch_aborted";
    // allocation-batch error discriminators
    public const string LifecycleBatchNotFound = "lifecycle_batch_not_found";
    /// <summary>
    /// Unauthorized here is scoped to allocation batches and is separate from the generic
    /// Forbidden.
    /// </summary>
    public const string LifecycleBatchUnauthorized = "lifecycle_batch_unauthorized";
}
