/*
 * Tests WorkflowBackedLifecycleEngine, which runs lifecycle transitions as workflow cases. Each
 * entity has a case whose marking holds its current state. A fire that moves the case also writes
 * the new state to the entity's status column through the adapter. WorkflowHarness supplies the
 * engine, the case store and a status adapter that records each write in Written. The tests cover
 * normal fires, re-firing onto the current target, re-projecting a drifted column, refusals that
 * start no case, and guard rejections.
 */
using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Lifecycle.WorkflowBridge;
using ValraVan.Tests.Workflow.Application;

namespace ValraVan.Tests.Lifecycle.WorkflowBridge;

public class WorkflowBackedLifecycleEngineTests
{
    private static readonly LifecycleActor Actor = new("t1", "u1");
    private static readonly Dictionary<string, object> Amount = new() { ["amount"] = 1 };
    /// <summary>
    /// The key the tests load the entity's case under; it contains the actor's tenant t1 and the
    /// scheme id order.
    /// </summary>
    private const string CaseId = "case:t1:order:42";

    /// <summary>
    /// Moving from draft to submitted needs nothing. Moving from submitted to approved is guarded
    /// by "amount &gt; 5", so the Amount context of 1 fails the guard and 9 passes it.
    /// </summary>
    private static readonly LifecycleScheme Scheme = new("order", 1, "orders",
        [new("draft", "Draft", true, false, []), new("submitted", "Submitted", false, false, []), new("approved", "Approved", false, true, [])],
        [new("submit", "submit", "draft", "submitted", null, []),
         new("approve", "approve", "submitted", "approved", "amount > 5", [])]);

    private static (WorkflowHarness H, WorkflowBackedLifecycleEngine Engine) Build()
    {
        var h = new WorkflowHarness();
        // Seeding Written with "draft" makes the adapter's column start at the scheme's initial
        // state.
        h.Adapters.Written.Add("draft");
        return (h, new WorkflowBackedLifecycleEngine(h.Engine, h.Cases(), new LifecycleAdapters(h.Adapters)));
    }

    [Fact]
    public async Task Firing_moves_the_case_marking_and_projects_the_status_column()
    {
        var (h, engine) = Build();
        await using var _ = h;

        var r = await engine.FireAsync(Scheme, WorkflowHarness.Entity, Actor, "submit", Amount, new Dictionary<string, object>());

        Assert.Equal(new TransitionResult(true, "draft", "submitted"), r);
        Assert.Equal("submitted", h.Adapters.Written[^1]);
        // The marking holds exactly one node, which is the new state.
        Assert.Equal("submitted", Assert.Single((await h.LoadAsync(CaseId)).Marking).Node);
        // A re-fire whose target the entity already rests at succeeds without moving.
        Assert.Equal(new TransitionResult(true, "submitted", "submitted"),
            await engine.FireAsync(Scheme, WorkflowHarness.Entity, Actor, "submit", Amount, new Dictionary<string, object>()));
    }

    [Fact]
    public async Task A_drifted_column_is_reprojected_from_the_marking_before_the_fire()
    {
        var (h, engine) = Build();
        await using var _ = h;
        await engine.FireAsync(Scheme, WorkflowHarness.Entity, Actor, "submit", Amount, new Dictionary<string, object>());
        // Appending "draft" after the submit makes the column disagree with the marking, which
        // still says submitted.
        h.Adapters.Written.Add("draft");

        var r = await engine.FireAsync(Scheme, WorkflowHarness.Entity, Actor, "approve",
            new Dictionary<string, object> { ["amount"] = 9 }, new Dictionary<string, object>());

        Assert.Equal(new TransitionResult(true, "submitted", "approved"), r);
        // Written in order: the seed, submit's projection, the injected drift, the re-projection
        // of submitted from the marking before the fire, and then approved.
        Assert.Equal(["draft", "submitted", "draft", "submitted", "approved"], h.Adapters.Written);
    }

    [Theory]
    [InlineData("approve", false, "lifecycle_illegal_transition")]
    [InlineData("submit", true, "lifecycle_form_invalid")]
    public async Task An_illegal_or_formed_fire_is_refused_without_starting_a_case(string transition, bool form, string code)
    {
        var (h, engine) = Build();
        await using var _ = h;

        // "approve" is not legal from draft. "submit" declares no form, so the "note" input is
        // refused as lifecycle_form_invalid.
        var r = await engine.FireAsync(Scheme, WorkflowHarness.Entity, Actor, transition, Amount,
            form ? new Dictionary<string, object> { ["note"] = "x" } : new Dictionary<string, object>());

        Assert.Equal((false, code), (r.Success, r.ErrorCode));
        // Neither refusal creates a case, so loading the key yields null.
        Assert.Null(await h.Cases().LoadAsync(CaseId));
    }

    [Fact]
    public async Task A_guard_rejection_leaves_the_case_where_it_was()
    {
        var (h, engine) = Build();
        await using var _ = h;
        await engine.FireAsync(Scheme, WorkflowHarness.Entity, Actor, "submit", Amount, new Dictionary<string, object>());

        // Amount 1 fails "amount > 5". The result still names both states and the guard message,
        // and the marking stays at submitted.
        var r = await engine.FireAsync(Scheme, WorkflowHarness.Entity, Actor, "approve", Amount, new Dictionary<string, object>());

        Assert.Equal(new TransitionResult(false, "submitted", "approved", "lifecycle_guard_rejected",
            "Transition 'approve' is blocked by its guard condition."), r);
        Assert.Equal("submitted", Assert.Single((await h.LoadAsync(CaseId)).Marking).Node);
    }

    /// <summary>Lifecycle view of the harness's status adapter, so the engine's projection and the column read agree.</summary>
    private sealed class LifecycleAdapters(StatusAdapters inner) : IEntityLifecycleAdapterRegistry, IEntityLifecycleAdapter
    {
        public string AdapterKey => inner.AdapterKey;
        public IReadOnlyList<string> StateVocabulary => inner.StateVocabulary;
        public DriftPolicy DriftPolicy => inner.DriftPolicy;
        /// <summary>
        /// Resolve returns this for any key, while TryResolve succeeds only for the wrapped
        /// adapter's key.
        /// </summary>
        public IEntityLifecycleAdapter Resolve(string adapterKey) => this;
        public bool TryResolve(string adapterKey, out IEntityLifecycleAdapter? adapter) => (adapter = adapterKey == AdapterKey ? this : null) is not null;
        public bool IsFieldEditable(string currentStateId, string field, LifecycleScheme scheme) => false;
        /// <summary>
        /// Reads and writes pass straight to the harness adapter, so the engine's projections land
        /// in Written and later reads see them.
        /// </summary>
        public Task<string> ReadStateAsync(EntityRef entity, CancellationToken ct = default) => inner.ReadStateAsync(entity, ct);
        public Task ApplyStateChangeAsync(EntityRef entity, string targetStateId, CancellationToken ct = default) => inner.ApplyStateChangeAsync(entity, targetStateId, ct);
        public Task SetFieldAsync(EntityRef entity, string field, string value, CancellationToken ct = default) => inner.SetFieldAsync(entity, field, value, ct);
    }
}
