/*
 * Tests the orchestrated step runner. It executes a plan of steps by action name, stores each
 * step's status in the saga state, and on failure runs the compensations of completed steps in
 * reverse. Build registers five named actions, and "ship" always throws SagaStepFailedException.
 * Each action appends name#attempt to _calls, so call order and attempt numbers can be asserted. A
 * rerun with the same correlation id works from the stored state.
 */
using Dispatch.IO.Saga;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Tests.Dispatch.Saga;

public sealed class SagaStepRunnerTests
{
    public sealed class RunState : OrchestratedSagaState;

    private readonly List<string> _calls = [];

    /// <summary>
    /// policy decides what happens to a step found Running when a run starts.
    /// </summary>
    private ServiceProvider Build(SagaInDoubtPolicy policy = SagaInDoubtPolicy.Fail) =>
        new ServiceCollection().AddLogging()
            .AddDispatchSagaSteps<RunState, string>(b => b
                .Add("reserve", (inv, _) => Record(inv, "reserve"))
                .Add("charge", (inv, _) => Record(inv, "charge"))
                .Add("ship", (inv, _) => { Record(inv, "ship"); throw new SagaStepFailedException("ship.down", "carrier down"); })
                .Add("release", (inv, _) => Record(inv, "release"))
                .Add("refund", (inv, _) => Record(inv, "refund")),
                o => o.InDoubtPolicy = policy)
            .BuildServiceProvider();

    private Task Record(SagaStepInvocation<string> inv, string name)
    {
        // Records, for example, "reserve#1" for the first attempt of reserve.
        _calls.Add($"{name}#{inv.Attempt}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// A null undo means the step has no compensation.
    /// </summary>
    private static SagaStep Step(string id, string action, string? undo = null) =>
        new() { StepId = id, ActionRef = action, CompensationRef = undo };

    [Fact]
    public async Task Runs_every_step_to_completion()
    {
        using var sp = Build();
        var runner = sp.GetRequiredService<ISagaStepRunner<RunState, string>>();

        var outcome = await runner.RunAsync("o-1", [Step("a", "reserve", "release"), Step("b", "charge", "refund")], "ctx");

        Assert.Equal(SagaRunStatus.Completed, outcome.Status);
        // Each action ran once at attempt 1, and no compensation ran.
        Assert.Equal(["reserve#1", "charge#1"], _calls);
        var stored = await sp.GetRequiredService<ISagaStateStore<RunState>>().LoadAsync("o-1", default);
        Assert.True(stored!.IsComplete);
        Assert.All(stored.Steps, s => Assert.Equal(SagaStepStatus.Completed, s.Status));
    }

    [Fact]
    public async Task Failed_step_compensates_completed_steps_in_reverse_and_is_not_rerun()
    {
        using var sp = Build();
        var runner = sp.GetRequiredService<ISagaStepRunner<RunState, string>>();
        // Step c has no compensation and is the one that fails.
        SagaStep[] plan = [Step("a", "reserve", "release"), Step("b", "charge", "refund"), Step("c", "ship")];

        var outcome = await runner.RunAsync("o-2", plan, "ctx");

        Assert.Equal(SagaRunStatus.Failed, outcome.Status);
        Assert.Equal(("c", "ship.down"), (outcome.FailedStepId, outcome.ErrorCode));
        // reserve and charge succeed and ship fails. Then refund (b) runs before release (a),
        // which is reverse completion order.
        Assert.Equal(["reserve#1", "charge#1", "ship#1", "refund#1", "release#1"], _calls);
        // The failing step itself is marked Failed, not Compensated.
        Assert.Equal([SagaStepStatus.Compensated, SagaStepStatus.Compensated, SagaStepStatus.Failed],
            outcome.Steps.Select(s => s.Status));

        // A failover re-running the same plan must not invoke anything again.
        var again = await runner.RunAsync("o-2", plan, "ctx");
        // The stored Failed state is returned as is, so _calls stays at 5.
        Assert.Equal(SagaRunStatus.Failed, again.Status);
        Assert.Equal(5, _calls.Count);
    }

    [Theory]
    [InlineData(SagaInDoubtPolicy.Fail, SagaRunStatus.Failed, "release#1")]
    [InlineData(SagaInDoubtPolicy.Retry, SagaRunStatus.Completed, "reserve#2")]
    public async Task Step_left_running_by_an_interrupted_run_follows_the_in_doubt_policy(
        SagaInDoubtPolicy policy, SagaRunStatus expected, string call)
    {
        using var sp = Build(policy);
        var store = sp.GetRequiredService<ISagaStateStore<RunState>>();
        // Saved state with step a left Running at attempt 1, as an interrupted run would leave it.
        var interrupted = new RunState { CorrelationId = "o-3" };
        interrupted.Steps.Add(new SagaStepEntry
        {
            StepId = "a", ActionRef = "reserve", CompensationRef = "release", Status = SagaStepStatus.Running, Attempt = 1,
        });
        await store.SaveAsync(interrupted, default);

        var outcome = await sp.GetRequiredService<ISagaStepRunner<RunState, string>>()
            .RunAsync("o-3", [Step("a", "reserve", "release")], "ctx");

        // Under Fail, only the compensation release runs and the run fails. Under Retry, reserve
        // runs again as attempt 2 and the plan completes.
        Assert.Equal(expected, outcome.Status);
        Assert.Equal([call], _calls);
        if (policy == SagaInDoubtPolicy.Fail)
            Assert.Equal("saga.step.in-doubt", outcome.ErrorCode);
    }
}
