/*
 * Domain event recording the text reason an operation stalled and the time the stall was detected.
 */
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed class Stalled : DomainEvent
{
    public Stalled(string reason, DateTimeOffset detectedAt)
    {
        Reason = reason;
        DetectedAt = detectedAt;
    }

    public string Reason { get; }
    public DateTimeOffset DetectedAt { get; }
}
