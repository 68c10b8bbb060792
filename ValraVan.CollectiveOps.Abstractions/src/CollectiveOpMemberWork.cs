using System.Collections.Generic;

namespace ValraVan.CollectiveOps.Abstractions;

/// <summary>
/// Work-item command carrying the per-member context of a
/// collective op.
///
/// <para>
/// <c>FormInput</c> is host-defined: typically attaches the
/// operator-supplied form values (e.g. a leave request's "from" /
/// "to" / "reason" fields).
/// </para>
/// </summary>
/// <param name="OperationId">The CollectiveOp id.</param>
/// <param name="TenantId">Owning tenant id.</param>
/// <param name="MemberId">The member this work item is for.</param>
/// <param name="ApprovalSeq">The approval sequence number of that
/// member.</param>
/// <param name="FormInput">Host-supplied free-form input
/// (e.g. operator-typed reason for rejection; date range for
/// leave approval).</param>
public sealed record CollectiveOpMemberWork(
    string OperationId,
    string TenantId,
    string MemberId,
    int ApprovalSeq,
    IReadOnlyDictionary<string, string> FormInput);
