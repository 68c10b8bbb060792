namespace ValraVan.Workflow.Abstractions;

/// <summary>
/// Why a case is waiting — orthogonal to <see cref="ResumeDecision"/>. The
/// workflow engine reads this to dispatch a resume: for
/// <see cref="Subprocess"/> the ResumeDecision payload is the child's terminal
/// STATUS ("Completed"/"Failed"/"Canceled"), so routing by decision-name
/// bindings no longer works; engine-owned child resumes carry
/// <see cref="Subprocess"/> and are routed via the child's exit routes instead
/// (see plan Section E part 7).
/// <para><see cref="Unspecified"/> is the back-compat default — every legacy /
/// external resume carrier (API callers, ReviewService) lands here and keeps
/// today's pure <c>Bindings[decision]</c> routing.</para>
/// </summary>
public enum ResumeWaitKind
{
    /// <summary>No explicit kind. Back-compat default; decision-name routing.</summary>
    Unspecified = 0,

    /// <summary>A genuine decision (human / external). Decision-name routing.
    /// NOTE (plan Section D): deferred-wait approvals are strictly
    /// engine-resumed — the external ResumeAsync refuses the deferred flavor
    /// (the POST /tasks/{id}/review path yields a DeferredApproval slot) — so
    /// there is NO external approval resume carrier; this value stays for
    /// external delegates that adopt the kind and for back-compat.</summary>
    Approval = 1,

    /// <summary>An engine-owned subprocess (child) completion. Exit-route routing.</summary>
    Subprocess = 2
}
