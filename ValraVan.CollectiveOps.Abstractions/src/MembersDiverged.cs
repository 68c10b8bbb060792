/*
 * Domain event listing, by id, the members reported as diverged; the constructor keeps the list
 * reference exactly as given.
 */
using System.Collections.Generic;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed class MembersDiverged : DomainEvent
{
    public MembersDiverged(IReadOnlyList<string> memberIds)
    {
        MemberIds = memberIds;
    }

    public IReadOnlyList<string> MemberIds { get; }
}
