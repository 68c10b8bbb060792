/*
 * Tests the LifecycleScheme model. The constructor requires transitions to link declared states,
 * ids to be unique and exactly one state to be initial. OutgoingFrom lists the moves from a state
 * by exact id, and state grants decide which fields are editable. The file also covers the JSON
 * round trip, TransitionResult factories, an election candidate's predicate context, and AppliesTo
 * matching against an entity type and its bases.
 */
using ValraVan.Entities.Abstractions;
using System.Text.Json;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.Tests.Lifecycle;

public class LifecycleSchemeTests
{
    /// <summary>
    /// Builds a state whose name equals its id; the grants it is given make those fields editable
    /// in that state.
    /// </summary>
    private static LifecycleState St(string id, bool initial = false, bool terminal = false, params FieldGrant[] grants)
        => new(id, id, initial, terminal, grants);

    private static LifecycleTransition Tr(string id, string name, string from, string to, string? guard = null)
        => new(id, name, from, to, guard, Array.Empty<EffectStep>());

    /// <summary>
    /// Scheme s1, version 1, for entity type "crm": "new" is initial and lets "title" be edited,
    /// "open" has no grants and "done" is terminal.
    /// </summary>
    private static LifecycleScheme Scheme(params LifecycleTransition[] transitions) => new(
        "s1", 1, "crm",
        [St("new", initial: true, grants: new FieldGrant("title", true)), St("open"), St("done", terminal: true)],
        transitions);

    [Fact]
    public void Outgoing_transitions_are_the_allowed_moves_from_a_state()
    {
        var scheme = Scheme(Tr("t1", "start", "new", "open"), Tr("t2", "close", "open", "done", "amount > 0"),
            Tr("t3", "close", "new", "done"));

        Assert.Equal("new", scheme.InitialStateId);
        Assert.Equal("crm", scheme.EntityType);
        // Two transitions leave "new" and come back in declaration order. Names may repeat
        // ("close" twice) as long as the ids differ.
        Assert.Equal(["start", "close"], scheme.OutgoingFrom("new").Select(t => t.Name));
        Assert.Equal("amount > 0", Assert.Single(scheme.OutgoingFrom("open")).Condition);
        Assert.Empty(scheme.OutgoingFrom("done"));
        // State ids are matched case-sensitively, so "Open" finds nothing.
        Assert.Empty(scheme.OutgoingFrom("Open"));
        Assert.True(scheme.State("new").IsEditable("title"));
        // "open" has no grant for title, so title is not editable there.
        Assert.False(scheme.State("open").IsEditable("title"));
    }

    [Theory]
    [InlineData("new", "nowhere")]
    [InlineData("nowhere", "open")]
    public void A_transition_to_or_from_an_undeclared_state_is_refused(string from, string to)
        => Assert.Throws<ArgumentException>(() => Scheme(Tr("t1", "go", from, to)));

    [Fact]
    public void Duplicate_ids_and_a_missing_or_double_initial_state_are_refused()
    {
        // Cases in order: a duplicate transition id, no initial state, two initial states and a
        // duplicate state id.
        Assert.Throws<ArgumentException>(() => Scheme(Tr("t1", "a", "new", "open"), Tr("t1", "b", "open", "done")));
        Assert.Throws<ArgumentException>(() => new LifecycleScheme("s", 1, "crm", [St("a"), St("b")], []));
        Assert.Throws<ArgumentException>(() => new LifecycleScheme("s", 1, "crm", [St("a", true), St("b", true)], []));
        Assert.Throws<ArgumentException>(() => new LifecycleScheme("s", 1, "crm", [St("a", true), St("a")], []));
    }

    [Fact]
    public void A_scheme_survives_the_stores_json_round_trip()
    {
        var form = new LifecycleForm([new FormField("reason", FormFieldType.Enum, true, ["a", "b"])]);
        // The with-expression copies the transition and adds a webhook effect and an enum form, so
        // the round trip covers nested records.
        var close = Tr("t2", "close", "open", "done", "amount > 0") with
        {
            Effects = [EffectStep.Webhook("w1", "http://127.0.0.1/hook")],
            Form = form,
        };
        var scheme = Scheme(Tr("t1", "start", "new", "open"), close);

        // The scheme is written and read back with the same SafeJson.CamelCase options.
        var json = JsonSerializer.Serialize(scheme, SafeJson.CamelCase);
        var back = JsonSerializer.Deserialize<LifecycleScheme>(json, SafeJson.CamelCase)!;

        Assert.Equal(("s1", 1, "new"), (back.SchemeId, back.Version, back.InitialStateId));
        var t = Assert.Single(back.OutgoingFrom("open"));
        Assert.Equal(("close", "done", "amount > 0"), (t.Name, t.ToStateId, t.Condition));
        Assert.Equal(["a", "b"], Assert.Single(t.Form!.Fields).Options!);
        var effect = Assert.Single(t.Effects);
        // EffectStep.Webhook produces an effect of kind Webhook with action id "core:webhook", and
        // both values survive the trip.
        Assert.Equal((EffectKind.Webhook, "core:webhook"), (effect.Kind, effect.ActionId));
        Assert.True(back.State("new").IsEditable("title"));
    }

    [Fact]
    public void Transition_results_carry_states_and_the_refusal_reason()
    {
        var ok = TransitionResult.Ok("new", "open");
        // A refusal may carry an empty target state, but its error code and message are kept.
        var fail = TransitionResult.Fail("new", "", "lifecycle_illegal_transition", "not legal");

        Assert.True(ok.Success);
        Assert.Equal(("new", "open"), (ok.FromStateId, ok.ToStateId));
        Assert.Null(ok.ErrorCode);
        Assert.False(fail.Success);
        Assert.Equal(("lifecycle_illegal_transition", "not legal"), (fail.ErrorCode, fail.ErrorMessage));
    }

    [Fact]
    public void Election_candidate_exposes_its_fields_and_status_to_the_predicate()
    {
        var entity = new EntityRef("crm", "Deal", "42", "t1");
        var fields = new Dictionary<string, object> { ["category"] = "shoes", ["status"] = "stale" };

        // The context holds the fields plus the candidate's state under "status". The state wins
        // over a field of that name, yet the source dictionary still has "stale".
        var ctx = new ElectionCandidate(entity, "draft", fields).ToPredicateContext();

        Assert.Equal("draft", ctx["status"]);
        Assert.Equal("shoes", ctx["category"]);
        Assert.Equal("stale", fields["status"]);
        // A candidate with a null state and no fields gives an empty context, so no "status" key
        // is added.
        Assert.Empty(new ElectionCandidate(entity, null).ToPredicateContext());
    }

    [Theory]
    [InlineData(AppliesToKind.Universal, null, "Laptop", true)]
    [InlineData(AppliesToKind.ExactType, "Laptop", "Laptop", true)]
    [InlineData(AppliesToKind.ExactType, "Asset", "Laptop", false)]
    [InlineData(AppliesToKind.BaseType, "Asset", "Laptop", true)]
    [InlineData(AppliesToKind.BaseType, "asset", "Laptop", false)]
    public void Applies_to_matches_the_entity_type_and_its_bases(AppliesToKind kind, string? typeName, string entityType, bool expected)
        => Assert.Equal(expected, new AppliesTo(kind, typeName).IsSatisfiedBy(entityType, ["Device", "Asset"]));
}
