using ValraVan.Api.Services;
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.CollectiveOps.Application;
using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.Tests.Api.Services;

/// <summary>Batch launch from the lifecycle console: the command sent to the collective-op launch.</summary>
public sealed class ServerLifecycleActionServiceTests
{
    private static readonly LifecycleScheme Scheme = new("ticket", 3, "jira",
        [new LifecycleState("open", "Open", true, false, []), new LifecycleState("done", "Done", false, true, [])],
        [new LifecycleTransition("t-close", "close", "open", "done", null, [])]);

    private static (ServerLifecycleActionService Service, List<(LaunchCmd Cmd, OperationScope Scope)> Launched) Build()
    {
        var launched = new List<(LaunchCmd, OperationScope)>();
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
        Assert.Equal(new LifecycleActionRef("ticket", "close", 3), cmd.Action);
        Assert.Equal((1.0, (string?)null), (cmd.Goal.CompletionThreshold, cmd.Goal.TargetPredicate));
        Assert.Equal(("priority == \"high\"", ElectionMode.Standing, BatchPolicy.MandateAll),
            (cmd.ElectionPredicate, cmd.Mode, cmd.Policy));
        Assert.Equal(new OperationScope("u1", "t1"), scope);
    }

    [Fact]
    public async Task An_undeclared_transition_or_unknown_policy_launches_nothing()
    {
        var (service, launched) = Build();

        var rejected = await service.LaunchBatchAsync("ticket", "Close");
        Assert.Equal(("", 0), (rejected.OpId, rejected.Total));
        Assert.StartsWith("lifecycle_illegal_transition", rejected.FirstStatus);
        await Assert.ThrowsAsync<ArgumentException>(() => service.LaunchBatchAsync("ticket", "close", policy: "all-or-nothing"));
        Assert.Empty(launched);
    }
}
