/*
 * Domain event carrying per-member predicate results from one evaluation; the constructor stores
 * the list as passed, without copying or checks.
 */
using System.Collections.Generic;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed class MemberPredicatesEvaluated : DomainEvent
{
    public MemberPredicatesEvaluated(IReadOnlyList<MemberPredicateResult> results)
    {
        Results = results;
    }

    public IReadOnlyList<MemberPredicateResult> Results { get; }
}
