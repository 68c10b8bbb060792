/*
 * Domain event carrying a batch of member outcomes; the constructor keeps the list reference it is
 * given, without copying or checking it.
 */
using System.Collections.Generic;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed class MemberOutcomesRecorded : DomainEvent
{
    public MemberOutcomesRecorded(IReadOnlyList<MemberOutcome> outcomes)
    {
        Outcomes = outcomes;
    }

    public IReadOnlyList<MemberOutcome> Outcomes { get; }
}
