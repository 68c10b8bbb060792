/*
 * Drives WorkflowEngine through WorkflowHarness. Each test starts a case, fires arcs by id, then
 * reads the stored case back to check its marking, completion, error codes and the statuses
 * written through the adapters. The scenarios are a linear chain, guard and decision routing, a
 * fork/join under two join policies, and a lifecycle scheme converted into a definition.
 */
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Application;
using static ValraVan.Tests.Workflow.Application.WorkflowHarness;

namespace ValraVan.Tests.Workflow.Application;

public class WorkflowTransitionTests
{
    /// <summary>
    /// Three nodes in a chain, with only Done terminal.
    /// </summary>
    private static readonly WorkflowDefinition Linear = Def("order",
        [Node("Draft"), Node("Open"), Node("Done", terminal: true)], [Arc("submit", "Draft", "Open"), Arc("close", "Open", "Done")]);

    [Fact]
    public async Task Firing_a_transition_moves_the_stored_marking_and_projects_the_status()
    {
        await using var h = new WorkflowHarness();
        var id = await h.StartAsync(Linear);

        var r = await h.AdvanceAsync(id, Linear, "submit");

        // Advancing reports the source and target nodes together with the Advanced flag.
        Assert.Equal((true, "Draft", "Open"), (r.Advanced, r.FromNode, r.ToNode));
        Assert.Equal("Open", Assert.Single((await h.LoadAsync(id)).Marking).Node);
        // Only Open is written, so starting the case wrote nothing and the advance wrote its
        // target's status once.
        Assert.Equal(["Open"], h.Adapters.Written);
        // The case now sits on Open, so submit's source is no longer marked and firing it again is
        // IllegalArc. An arc id absent from the definition yields TransitionUnknown instead.
        Assert.Equal(WorkflowEngine.IllegalArc, (await h.AdvanceAsync(id, Linear, "submit")).ErrorCode);
        Assert.Equal(WorkflowEngine.TransitionUnknown, (await h.AdvanceAsync(id, Linear, "nope")).ErrorCode);
        await h.AdvanceAsync(id, Linear, "close");
        // Reaching the terminal Done node marks the case completed.
        Assert.True((await h.LoadAsync(id)).Completed);
    }

    /// <summary>
    /// Amount 0 fails go's guard (amount &gt; 0), so the token stays on Start with GuardRejected.
    /// Amount 50 passes go, fails big's amount &gt; 100 and takes the unguarded small arc. Amount
    /// 500 takes big. The decision resolves within the same advance, since the marking never rests
    /// on size.
    /// </summary>
    [Theory]
    [InlineData(0, WorkflowEngine.GuardRejected, "Start")]
    [InlineData(50, null, "Small")]
    [InlineData(500, null, "Big")]
    public async Task Guards_and_decisions_are_evaluated_by_the_predicate_core(int amount, string? error, string node)
    {
        // Big and Small are both terminal; their second argument is the terminal flag.
        var def = Def("route", [Node("Start"), Gateway("size", GatewayType.Decision), Node("Big", true), Node("Small", true)],
            [Arc("go", "Start", "size", guard: "amount > 0"), Arc("big", "size", "Big", guard: "amount > 100"), Arc("small", "size", "Small")]);
        await using var h = new WorkflowHarness();
        var id = await h.StartAsync(def);

        var r = await h.AdvanceAsync(id, def, "go", amount);

        Assert.Equal(error, r.ErrorCode);
        Assert.Equal(node, Assert.Single((await h.LoadAsync(id)).Marking).Node);
    }

    /// <summary>
    /// Under All, finishing branch A parks a token on join while B still waits, so the marking is B
    /// and join. Under OneOf, the first arrival fires the join to Done, and the B token is no
    /// longer in the marking.
    /// </summary>
    [Theory]
    [InlineData(JoinPolicy.All, new[] { "B", "join" })]
    [InlineData(JoinPolicy.OneOf, new[] { "Done" })]
    public async Task A_fork_splits_the_marking_and_the_join_fires_by_its_policy(JoinPolicy policy, string[] afterFirstBranch)
    {
        var def = Def("par", [Node("Start"), Gateway("fork", GatewayType.Fork, pair: "join"), Node("A"), Node("B"),
                Gateway("join", GatewayType.Join, join: policy, cancel: CancelPolicy.Leave), Node("Done", true)],
            [Arc("go", "Start", "fork"), Arc("f1", "fork", "A"), Arc("f2", "fork", "B"),
             Arc("a", "A", "join"), Arc("b", "B", "join"), Arc("j", "join", "Done")]);
        await using var h = new WorkflowHarness();
        var id = await h.StartAsync(def);
        // Node names are sorted so that the assertions do not depend on token order.
        async Task<string[]> Nodes() => (await h.LoadAsync(id)).Marking.Select(t => t.Node).Order().ToArray();

        await h.AdvanceAsync(id, def, "go");
        Assert.Equal(["A", "B"], await Nodes());

        await h.AdvanceAsync(id, def, "a");
        Assert.Equal(afterFirstBranch, await Nodes());

        // Only the All policy needs the second branch; under OneOf the case is already at Done.
        if (policy == JoinPolicy.All)
            await h.AdvanceAsync(id, def, "b");
        Assert.Equal(["Done"], await Nodes());
        Assert.True((await h.LoadAsync(id)).Completed);
    }

    [Fact]
    public async Task A_lifecycle_scheme_converts_into_a_definition_the_engine_fires()
    {
        // Shipped carries the second boolean flag, which the converted definition treats as
        // terminal, since the case completes there. The ship transition carries one plugin op.
        var scheme = new LifecycleScheme("order-life", 1, "orders",
            [new LifecycleState("New", "New", true, false, []), new LifecycleState("Shipped", "Shipped", false, true, [])],
            [new LifecycleTransition("ship", "Ship", "New", "Shipped", null, [EffectStep.PluginOp("notify", "crm", "notify", new Dictionary<string, string>())])]);
        var def = LifecycleSchemeToWorkflowDefinition.Convert(scheme);
        await using var h = new WorkflowHarness();
        var id = await h.StartAsync(def);

        // Calls the engine directly rather than the harness helper, passing an empty variable map.
        var r = await h.Engine.AdvanceAsync(id, def, "ship", Entity, null, Scope, new Dictionary<string, object?>());

        Assert.Equal((true, "Shipped"), (r.Advanced, r.ToNode));
        // The plugin op became an effect that the invoker ran, and the status write uses the
        // target state's name.
        Assert.Equal(["notify"], h.Invoker.Calls);
        Assert.Equal(["Shipped"], h.Adapters.Written);
        Assert.True((await h.LoadAsync(id)).Completed);
    }
}
