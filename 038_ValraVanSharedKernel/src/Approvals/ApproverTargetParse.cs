namespace ValraVan.SharedKernel.Approvals;

/// <summary>
/// Result of reading a route's approver-target parameter.
///
/// <para><see cref="Present"/> is false only when the parameter was absent
/// entirely. <see cref="IsUsable" />
/// is the per-step question: present, non-empty, and clean.</para>
/// </summary>
public sealed record ApproverTargetParse(
    bool Present,
    IReadOnlyList<ApproverTarget> Targets,
    IReadOnlyList<string> Rejected)
{
    /// <summary>The parameter was not declared on the route step.</summary>
    public static readonly ApproverTargetParse Absent = new(
        Present: false, Targets: Array.Empty<ApproverTarget>(), Rejected: Array.Empty<string>());

    /// <summary>True when the target is present, non-empty and free of rejected entries.</summary>
    public bool IsUsable => Present && Targets.Count > 0 && Rejected.Count == 0;
}
