/*
 * Tests how a workflow pauses when a transition's effect waits on an external request, and how it
 * continues once that request is resumed. Each test builds a two-node definition whose single arc
 * runs a suspending "ask" effect before "notify". Each test then starts a case, advances it until
 * it suspends, and resumes it by request id.
 */
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using static ValraVan.Tests.Workflow.Application.WorkflowHarness;

namespace ValraVan.Tests.Workflow.Application;

public class WorkflowSuspensionTests
{
    [Theory]
    [InlineData(ResumeDecision.Approved, new[] { "ask", "notify" })]
    [InlineData(ResumeDecision.Denied, new[] { "ask" })]
    public async Task A_waiting_effect_suspends_the_token_until_its_request_resumes_it(ResumeDecision decision, string[] calls)
    {
        var def = Def("approval", [Node("Draft"), Node("Done", true)],
            [Arc("approve", "Draft", "Done", effects: [Op("ask", "ask", suspend: true), Op("notify", "notify")])]);
        await using var h = new WorkflowHarness();
        h.Invoker.Waiting.Add("ask");
        var id = await h.StartAsync(def);

        var r = await h.AdvanceAsync(id, def, "approve");

        Assert.Equal((true, "req-1"), (r.IsSuspended, r.RequestId));
        Assert.NotNull(await h.Suspensions.GetAsync("req-1"));
        // While the token is suspended, a second advance is rejected instead of running the arc
        // again.
        Assert.Equal(WorkflowEngine.TokenIsSuspended, (await h.AdvanceAsync(id, def, "approve")).ErrorCode);

        var resumed = await h.Engine.ResumeAsync("req-1", decision);

        Assert.Equal((true, "Done"), (resumed.Advanced, resumed.ToNode));
        Assert.Equal(calls, h.Invoker.Calls);
        Assert.Null(await h.Suspensions.GetAsync("req-1"));
        Assert.True((await h.LoadAsync(id)).Completed);
        // Resuming deletes the suspension record, so a repeated resume with the same id is
        // rejected.
        Assert.Equal(WorkflowEngine.CaseNotFound, (await h.Engine.ResumeAsync("req-1", decision)).ErrorCode);
    }

    [Fact]
    public async Task An_approved_wait_records_its_effect_as_applied_not_failed()
    {
        var def = Def("approval", [Node("Draft"), Node("Done", true)],
            [Arc("approve", "Draft", "Done", effects: [Op("ask", "ask", suspend: true), Op("notify", "notify")])]);
        await using var h = new WorkflowHarness();
        h.Invoker.Waiting.Add("ask");
        var id = await h.StartAsync(def);

        await h.AdvanceAsync(id, def, "approve");
        await h.Engine.ResumeAsync("req-1", ResumeDecision.Approved);

        Assert.Equal(["ask", "notify"], (await h.LoadAsync(id)).AppliedEffectsFor(TokenId.First).Select(a => a.EffectId));
        // The approved wait must count as applied, so no failure event is logged for it.
        Assert.DoesNotContain(await h.Events.GetEventsAsync(id), e => e.EventType == "EffectFailed");
    }
}
