/*
 * Domain event listing, by id, the members that regressed; the constructor keeps the given list
 * reference without copying or checking it.
 */
using System.Collections.Generic;
using ValraVan.SharedKernel;
namespace ValraVan.CollectiveOps.Abstractions;

public sealed class MembersRegressed : DomainEvent
{
    public MembersRegressed(IReadOnlyList<string> memberIds)
    {
        MemberIds = memberIds;
    }

    public IReadOnlyList<string> MemberIds { get; }
}
