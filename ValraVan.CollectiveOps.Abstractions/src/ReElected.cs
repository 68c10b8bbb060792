/*
 * Domain event for a re-election that pairs arriving members, held as full member references, with
 * departing members, held only by their ids.
 */
using System.Collections.Generic;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed class ReElected : DomainEvent
{
    public ReElected(IReadOnlyList<MemberRef> arrivals, IReadOnlyList<string> departures)
    {
        Arrivals = arrivals;
        Departures = departures;
    }

    public IReadOnlyList<MemberRef> Arrivals { get; }
    public IReadOnlyList<string> Departures { get; }
}
