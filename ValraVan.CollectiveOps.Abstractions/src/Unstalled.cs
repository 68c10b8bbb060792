/*
 * Domain event recording only the time at which the operation was detected as no longer stalled.
 */
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed class Unstalled : DomainEvent
{
    public Unstalled(DateTimeOffset detectedAt)
    {
        DetectedAt = detectedAt;
    }

    public DateTimeOffset DetectedAt { get; }
}
