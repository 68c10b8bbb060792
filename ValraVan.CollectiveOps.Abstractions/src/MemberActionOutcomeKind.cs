namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>
/// Whether a <see cref="CollectiveOperation.ApplyMemberAction(MemberActionRequest, MemberActionOutcome)"/>
/// call's outcome was a real lifecycle/state mutation, an explicit no-op, or a failure.
/// Surfaced back to the caller per-request in <c>MemberActionResult.Applied</c> so the host (which
/// owns the persistence seam) knows whether to save.
/// </summary>
public enum MemberActionOutcomeKind
{
    /// <summary>At least one request produced a real lifecycle/state mutation — the host must save.</summary>
    Applied,
    /// <summary>Every affected request was a prior-tranche no-op (a genuine replay) — nothing to save.</summary>
    NoOp,
    /// <summary>A decisive failure refused the whole action with no per-member isolation (unknown member /
    /// cross-tenant — tenant seriousness bubbles up uncaught).</summary>
    Failed,
}
