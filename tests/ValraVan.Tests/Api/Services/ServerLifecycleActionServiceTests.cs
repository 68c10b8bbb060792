/*
 * Tests the lifecycle console's batch actions: launching a collective operation for one declared
 * transition, and approving a batch and then reporting its counts. The launch port fake records
 * every command and scope, and answers with a fixed summary of four members. The scheme store
 * always returns one ticket scheme at version 3. Only a transition name the scheme declares, with
 * a known policy, reaches the launch port.
 */
using ValraVan.Api.Services;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.CollectiveOps.Application;
using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Tests.Api.Services;

/// <summary>Batch launch from the lifecycle console: the command sent to the collective-op launch.</summary>
public sealed class ServerLifecycleActionServiceTests
{
    /// <summary>
    /// Scheme ticket at version 3, with states open and done and one transition named close from
    /// open to done; the version is expected in the launched action reference.
    /// </summary>
    private static readonly LifecycleScheme Scheme = new("ticket", 3, "jira",
        [new LifecycleState("open", "Open", true, false, []), new LifecycleState("done", "Done", false, true, [])],
        [new LifecycleTransition("t-close", "close", "open", "done", null, [])]);

    private static (ServerLifecycleActionService Service, List<(LaunchCmd Cmd, OperationScope Scope)> Launched) Build()
    {
        var launched = new List<(LaunchCmd, OperationScope)>();
        // Records the command and scope passed as first and second arguments, then reports op-1 as
        // Active with a total of 4.
        var (launch, _) = Fake<ICollectiveOpLaunchPort>.Create((_, args) =>
        {
            launched.Add(((LaunchCmd)args[0]!, (OperationScope)args[1]!));
            return new Result<CollectiveOpSummary>(true,
                new CollectiveOpSummary("op-1", "t1", CollectiveOpStatus.Active, 4, 0, 0, 0, 0), null);
        });
        var (schemes, _) = Fake<ILifecycleSchemeStore>.Create((_, _) => Scheme);
        var service = new ServerLifecycleActionService(Fake<ILifecycleEnginePort>.Create().Object, schemes, launch,
            Fake<ICollectiveOpApprovePort>.Create().Object, Fake<ICollectiveOpStatusPort>.Create().Object,
            Fake<ICollectiveOpRepository>.Create().Object, new TestIdentity("u1", "t1"));
        return (service, launched);
    }

    [Fact]
    public async Task A_declared_transition_launches_a_full_goal_for_the_caller()
    {
        var (service, launched) = Build();

        var result = await service.LaunchBatchAsync("ticket", "close", "priority == \"high\"", "standing", "mandate-all");

        Assert.Equal(("op-1", 4, "Active"), (result.OpId, result.Total, result.FirstStatus));
        var (cmd, scope) = Assert.Single(launched);
        // The action reference joins the scheme key, the transition name and the version 3 read
        // from the scheme store.
        Assert.Equal(new LifecycleActionRef("ticket", "close", 3), cmd.Action);
        // A batch launch aims at every member: a completion threshold of 1.0 and no target
        // predicate.
        Assert.Equal((1.0, (string?)null), (cmd.Goal.CompletionThreshold, cmd.Goal.TargetPredicate));
        // The strings standing and mandate-all are parsed to ElectionMode.Standing and
        // BatchPolicy.MandateAll.
        Assert.Equal(("priority == \"high\"", ElectionMode.Standing, BatchPolicy.MandateAll),
            (cmd.ElectionPredicate, cmd.Mode, cmd.Policy));
        // The scope comes from the caller identity, not from any argument.
        Assert.Equal(new OperationScope("u1", "t1"), scope);
    }

    [Fact]
    public async Task An_undeclared_transition_or_unknown_policy_launches_nothing()
    {
        var (service, launched) = Build();

        // Transition names are matched case-sensitively, so Close does not match close. The
        // rejection comes back as a result with an empty op id, a total of zero and an
        // illegal-transition status, not as an exception.
        var rejected = await service.LaunchBatchAsync("ticket", "Close");
        Assert.Equal(("", 0), (rejected.OpId, rejected.Total));
        Assert.StartsWith("lifecycle_illegal_transition", rejected.FirstStatus);
        // An unknown policy string throws ArgumentException instead of returning a rejected
        // result.
        await Assert.ThrowsAsync<ArgumentException>(() => service.LaunchBatchAsync("ticket", "close", policy: "all-or-nothing"));
        Assert.Empty(launched);
    }

    [Fact]
    public async Task A_batch_approval_reports_the_approved_members_and_the_open_ones()
    {
        // The approve port reports member c as skipped because it is ineligible.
        var (approve, _) = Fake<ICollectiveOpApprovePort>.Create((_, _) =>
            new CollectiveOpApproveResult(true, null, [new SkippedMember("c", "ineligible")]));
        var (status, _) = Fake<ICollectiveOpStatusPort>.Create((_, _) => new Result<CollectiveOpSummary>(true,
            new CollectiveOpSummary("op-1", "t1", CollectiveOpStatus.Active, 10, 4, 1, 2, 0.4), null));
        var service = new ServerLifecycleActionService(Fake<ILifecycleEnginePort>.Create().Object,
            Fake<ILifecycleSchemeStore>.Create().Object, Fake<ICollectiveOpLaunchPort>.Create().Object,
            approve, status, Fake<ICollectiveOpRepository>.Create().Object, new TestIdentity("u1", "t1"));

        var result = await service.ApproveBatchAsync("op-1", ["a", "b", "c"]);

        // TotalPending is the 3 ids submitted, and Approved is 2, that is 3 minus the one skipped
        // member. Achieved 4 and Failed 2 come from the counts in the status summary.
        Assert.Equal((3, 2, 4, 2), (result.TotalPending, result.Approved, result.Achieved, result.Failed));
        // The skipped member is reported as drifted.
        Assert.Equal("c", Assert.Single(result.Drifted).MemberId);
    }
}
