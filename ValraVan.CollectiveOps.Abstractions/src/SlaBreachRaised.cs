/*
 * Domain event recording an SLA deadline together with, separately, the time at which the breach
 * of that deadline was detected.
 */
using ValraVan.SharedKernel;
namespace ValraVan.CollectiveOps.Abstractions;

public sealed class SlaBreachRaised : DomainEvent
{
    public SlaBreachRaised(DateTimeOffset deadline, DateTimeOffset detectedAt)
    {
        Deadline = deadline;
        DetectedAt = detectedAt;
    }

    public DateTimeOffset Deadline { get; }
    public DateTimeOffset DetectedAt { get; }
}
