/*
 * Tracks the SLA-breach, stall and first-goal timestamps that watchdog checks use. An SLA breach
 * is raised at most once. A stall is raised only when none is open, and clearing it allows a new
 * one. Each method returns whether it raised an event.
 */
using System;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed partial class CollectiveOperation
{
    public DateTimeOffset? SlaBreachedAt { get; private set; }
    public DateTimeOffset? StalledAt { get; private set; }
    public DateTimeOffset? FirstGoalReachedAt { get; private set; }

    public bool EvaluateSla(DateTimeOffset now)
    {
        if (Status == CollectiveOpStatus.Closed) return false;
        if (this.Goal.Deadline is not { } deadline) return false;
        if (SlaBreachedAt is not null) return false;
        if (now < deadline) return false;
        // Example: with a 10:00 deadline and now at 10:05, reaching the goal at 09:50 means no
        // breach, while reaching it at 10:10 or never raises one.
        if (FirstGoalReachedAt is { } reached && reached <= deadline) return false; // goal reached on time
        RaiseEvent(new SlaBreachRaised(deadline, now));
        return true;
    }

    public bool MarkStalled(string reason, DateTimeOffset now)
    {
        if (Status == CollectiveOpStatus.Closed) return false;
        if (StalledAt is not null) return false;
        RaiseEvent(new Stalled(reason, now));
        return true;
    }

    public bool ClearStall(DateTimeOffset now)
    {
        // Unlike MarkStalled, this does not check for a closed operation.
        if (StalledAt is null) return false;
        RaiseEvent(new Unstalled(now));
        return true;
    }
}
