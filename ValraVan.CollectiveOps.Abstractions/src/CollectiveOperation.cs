/*
 * Holds the launch fields and status that Apply sets, and the goal check built on GoalMath: the
 * count of achieved members is compared against all current members using
 * Goal.CompletionThreshold.
 */
using System;
using System.Linq;
using ValraVan.SharedKernel;

namespace ValraVan.CollectiveOps.Abstractions;

public sealed partial class CollectiveOperation : AggregateRoot
{
    public ActionRef ActionRef { get; private set; } = null!;
    public Goal Goal { get; private set; } = null!;
    public CollectiveOpStatus Status { get; private set; }

    /// <summary>
    /// Sequence number of the last approval round. Approve issues ApprovalSeq + 1.
    /// </summary>
    public int ApprovalSeq { get; private set; }    // watermark
    public ElectionMode Mode { get; private set; }
    public string? ElectionPredicate { get; private set; }
    public BatchPolicy Policy { get; private set; }

    private int AchievedCount => _members.Values.Count(GoalMath.IsAchieved);
    private bool GoalIsReached => GoalMath.IsGoalReached(AchievedCount, _members.Count, Goal.CompletionThreshold);
}
