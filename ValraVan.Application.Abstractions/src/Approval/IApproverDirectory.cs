using ValraVan.SharedKernel.Approvals;

namespace ValraVan.Application.Abstractions.Approval;

/// <summary>
/// Resolves a set of approver targets within a tenant to an eligibility verdict,
/// optionally leaving one user out of the eligible set.
/// </summary>
public interface IApproverDirectory
{
    /// <summary>
    /// Pass excludedUserId to keep one user, such as the raiser, out of the count; if only that
    /// user qualifies, the result is NoOneIsEligible.
    /// </summary>
    Task<ApproverEligibility> ResolveAsync(
        IReadOnlyList<ApproverTarget> targets,
        string tenantId,
        string excludedUserId = null,
        CancellationToken ct = default);
}
