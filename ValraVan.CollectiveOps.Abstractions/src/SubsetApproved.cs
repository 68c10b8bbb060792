/*
 * Domain event recording one approval of a subset of members, given by id, together with the
 * approving actor and the approval's sequence number; the member list is stored as passed.
 */
using System.Collections.Generic;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed class SubsetApproved : DomainEvent
{
    public SubsetApproved(int approvalSeq, IReadOnlyList<string> memberIds, string actor)
    {
        ApprovalSeq = approvalSeq;
        MemberIds = memberIds;
        Actor = actor;
    }

    public int ApprovalSeq { get; }
    public IReadOnlyList<string> MemberIds { get; }
    public string Actor { get; }
}
