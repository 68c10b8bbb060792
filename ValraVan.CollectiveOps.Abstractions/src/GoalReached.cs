/*
 * Domain event recording the achieved fraction of members at the point the goal was reached.
 */
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed class GoalReached : DomainEvent
{
    public GoalReached(double achievedFraction)
    {
        AchievedFraction = achievedFraction;
    }

    public double AchievedFraction { get; }
}
