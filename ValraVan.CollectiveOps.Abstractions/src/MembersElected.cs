/*
 * Domain event carrying references to the elected members, stored as the same list passed to the
 * constructor.
 */
using System.Collections.Generic;
using ValraVan.SharedKernel;
namespace ValraVan.CollectiveOps.Abstractions;

public sealed class MembersElected : DomainEvent
{
    public MembersElected(IReadOnlyList<MemberRef> members)
    {
        Members = members;
    }

    public IReadOnlyList<MemberRef> Members { get; }
}
