/*
 * Tests LifecycleActionDriver, which applies a lifecycle action to one collective-op member. It
 * looks up the scheme by id, reads the member's current state through the adapter, and then fires
 * the named transition via the engine port or reports a no-op or a failure. The fakes pin the
 * entity's state and the engine's answer, and they record each fire so the tests can see what the
 * driver passed on. The scheme built here is reused by the election tests.
 */
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.Lifecycle.Application;

namespace ValraVan.Tests.Lifecycle.Application;

public class LifecycleActionDriverTests
{
    /// <summary>
    /// Adapter stub for key "item" whose ReadStateAsync returns the state given to its constructor.
    /// Its writes do nothing, and no field is editable.
    /// </summary>
    internal sealed class Adapter(string state) : IEntityLifecycleAdapter
    {
        public string AdapterKey => "item";
        public IReadOnlyList<string> StateVocabulary => ["draft", "active"];
        public DriftPolicy DriftPolicy => DriftPolicy.Lock;
        public Task<string> ReadStateAsync(EntityRef entity, CancellationToken ct = default) => Task.FromResult(state);
        public Task ApplyStateChangeAsync(EntityRef entity, string targetStateId, CancellationToken ct = default) => Task.CompletedTask;
        public Task SetFieldAsync(EntityRef entity, string field, string value, CancellationToken ct = default) => Task.CompletedTask;
        public bool IsFieldEditable(string currentStateId, string field, LifecycleScheme scheme) => false;
    }

    /// <summary>
    /// Engine fake that records the entity, actor, transition name and form input of each FireAsync
    /// call. It answers every call with the one result it was built with.
    /// </summary>
    private sealed class Engine(TransitionResult result) : ILifecycleEnginePort
    {
        public List<(EntityRef Entity, LifecycleActor Actor, string Transition, IReadOnlyDictionary<string, object?> Form)> Fired { get; } = [];

        public Task<TransitionResult> FireAsync(LifecycleScheme scheme, EntityRef entity, LifecycleActor actor,
            string transitionName, IReadOnlyDictionary<string, object?> context, IReadOnlyDictionary<string, object?> formInput,
            IReadOnlyDictionary<string, string>? eventContext = null, CancellationToken ct = default)
        {
            Fired.Add((entity, actor, transitionName, formInput));
            return Task.FromResult(result);
        }
    }

    /// <summary>
    /// Scheme "items", version 1: draft (initial) moves to active (terminal) through transition id
    /// "t1", named "Activate", with no guard and no effects.
    /// </summary>
    internal static LifecycleScheme Scheme() => new("items", 1, "item",
        [new LifecycleState("draft", "Draft", true, false, []), new LifecycleState("active", "Active", false, true, [])],
        [new LifecycleTransition("t1", "Activate", "draft", "active", null, [])]);

    /// <summary>
    /// The assertions below show that "42" reaches the engine as the EntityId and "t1" as the
    /// actor's TenantId.
    /// </summary>
    private static readonly MemberRef Member = new("item", "item", "42", "t1");
    private static readonly Dictionary<string, object> Form = new() { ["note"] = "go" };

    /// <summary>
    /// Each driver gets an in-code scheme store holding only Scheme and a registry with one Adapter
    /// that reports the given state.
    /// </summary>
    private static LifecycleActionDriver Driver(string state, Engine engine) =>
        new(new CodeLifecycleSchemeStore([Scheme()]), new EntityLifecycleAdapterRegistry([new Adapter(state)]), engine);

    [Fact]
    public async Task Apply_fires_the_transition_through_the_engine_with_the_form_input()
    {
        var engine = new Engine(TransitionResult.Ok("draft", "active"));

        var result = await Driver("draft", engine).ApplyAsync(Member, new LifecycleActionRef("items", "Activate"), Form);

        Assert.Equal(MemberActionOutcomeKind.Applied, result.Kind);
        var fired = Assert.Single(engine.Fired);
        // The actor is the member's tenant with user id "collective-op", and the transition is
        // passed by its name, "Activate", not its id "t1".
        Assert.Equal(("42", "t1", "collective-op", "Activate"), (fired.Entity.EntityId, fired.Actor.TenantId, fired.Actor.UserId, fired.Transition));
        Assert.Equal("go", fired.Form["note"]);
    }

    [Fact]
    public async Task Member_already_at_target_is_a_no_op_without_firing()
    {
        var engine = new Engine(TransitionResult.Ok("draft", "active"));

        // The adapter reports "active", which is already Activate's target, so the driver returns
        // NoOp and the engine records no call.
        var result = await Driver("active", engine).ApplyAsync(Member, new LifecycleActionRef("items", "Activate"), Form);

        Assert.Equal(MemberActionOutcomeKind.NoOp, result.Kind);
        Assert.Empty(engine.Fired);
    }

    [Theory]
    [InlineData("items", "lifecycle_illegal_transition")]
    [InlineData("missing", "lifecycle_scheme_not_found")]
    public async Task Refusals_and_unknown_schemes_fail_the_member(string schemeId, string code)
    {
        // The engine refuses every fire. For "items" the engine's refusal code comes back on the
        // member, while for "missing" the result carries lifecycle_scheme_not_found instead.
        var engine = new Engine(TransitionResult.Fail("draft", "active", "lifecycle_illegal_transition", "no"));

        var result = await Driver("draft", engine).ApplyAsync(Member, new LifecycleActionRef(schemeId, "Activate"), Form);

        Assert.Equal((MemberActionOutcomeKind.Failed, code), (result.Kind, result.ErrorCode));
    }
}
