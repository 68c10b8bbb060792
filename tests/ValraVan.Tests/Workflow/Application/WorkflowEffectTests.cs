/*
 * Runs a transition with two plugin-op effects through the full harness and checks the calls, the
 * resulting node and the failure state. "open" has a compensating "close" and "push" has none.
 */
using ValraVan.Workflow.Abstractions;
using static ValraVan.Tests.Workflow.Application.WorkflowHarness;

namespace ValraVan.Tests.Workflow.Application;

public class WorkflowEffectTests
{
    /// <summary>
    /// With no failure both effects run and the token reaches Open. If "push" fails, the applied
    /// "open" is compensated by "close". With no onFailure the case fails and stays at Draft. With
    /// onFailure "Rejected" the token is routed there and the case does not fail.
    /// </summary>
    [Theory]
    [InlineData(null, null, new[] { "open", "push" }, "Open")]
    [InlineData("push", null, new[] { "open", "push", "close" }, "Draft")]
    [InlineData("push", "Rejected", new[] { "open", "push", "close" }, "Rejected")]
    public async Task Effects_run_through_the_saga_and_a_failure_compensates_the_applied_ones(
        string? failing, string? onFailure, string[] calls, string node)
    {
        var def = Def("fx", [Node("Draft"), Node("Open"), Node("Rejected", true)],
            [Arc("submit", "Draft", "Open", onFailure: onFailure, effects: [Op("open", "open", "close"), Op("push", "push")])]);
        await using var h = new WorkflowHarness();
        if (failing is not null) h.Invoker.Failing.Add(failing);
        var id = await h.StartAsync(def);

        var r = await h.AdvanceAsync(id, def, "submit");

        Assert.Equal(calls, h.Invoker.Calls);
        var wf = await h.LoadAsync(id);
        Assert.Equal(node, Assert.Single(wf.Marking).Node);
        Assert.Equal(failing is not null && onFailure is null, wf.Failed);
        // The error code comes from RecordingInvoker's failure result, and it surfaces only when
        // the case failed outright.
        Assert.Equal(wf.Failed ? "crm.down" : null, r.ErrorCode);
    }
}
