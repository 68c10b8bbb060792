/*
 * Domain event carrying the text reason for which a collective operation was closed.
 */
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed class CollectiveOpClosed : DomainEvent
{
    public CollectiveOpClosed(string reason)
    {
        Reason = reason;
    }

    public string Reason { get; }
}
