namespace ValraVan.SharedKernel.Approvals;

/// <summary>
/// Result of reading a route's approver-target parameter.
///
/// <para><see cref="Present"/> is false only when the parameter was absent
/// entirely. <see cref="IsUsable" />
/// is the per-step question: present and naming at least one target.</para>
/// </summary>
public sealed partial record ApproverTargetParse;
