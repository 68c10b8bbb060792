/*
 * Tests the token bookkeeping of the event-sourced WorkflowInstance. A new case holds one token at
 * the root scope. A fork splits it into children with consecutive ids one scope deeper, and a join
 * merges them into a freshly minted token. Replaying the uncommitted events must rebuild the
 * marking and the id counter. Commands on unknown tokens throw without recording events. The
 * remaining tests cover suspension and resume, the effects kept for compensation, and how Fail and
 * Complete interact.
 */
using ValraVan.Entities.Abstractions;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Tests.Workflow.Abstractions;

public class WorkflowInstanceTokenTests
{
    private static readonly Dictionary<string, string> None = new();
    private static readonly EntityActor Actor = new("t1", "u1");

    /// <summary>
    /// Starts case "case:t1:order:1" on definition "order" version 3 at node "start". The Start
    /// event it records is the first uncommitted event.
    /// </summary>
    private static WorkflowInstance Started() =>
        WorkflowInstance.Start("case:t1:order:1", "order", 3, None, "start", None);

    [Fact]
    public void Fork_mints_consecutive_ids_one_scope_deeper_and_join_mints_the_next()
    {
        var wf = Started();
        var first = Assert.Single(wf.Marking);
        Assert.Equal(TokenId.First, first.Id);
        Assert.Equal(ScopePath.Root, first.Scope);

        // Ids continue from the shared counter: after the first token the three children get 2, 3
        // and 4, and the join below mints 5.
        var children = wf.SplitToken(first.Id, ["a", "b", "c"], "fork", "fork:1");

        Assert.Equal([2L, 3L, 4L], children.Select(c => c.Value));
        var branch = ScopePath.Root.Push("fork:1");
        Assert.All(wf.Marking, t => Assert.Equal(branch, t.Scope));
        // The scope pushed by the split remembers how many branches it opened, three here, which a
        // join can compare against.
        Assert.Equal(3, wf.ExpectedBranchCount(branch));

        // Joining into branch.Pop() lands the merged token back at the root scope the fork started
        // from.
        var survivor = wf.JoinTokens(children, "join", branch.Pop());

        Assert.Equal(5L, survivor.Value);
        var merged = Assert.Single(wf.Marking);
        Assert.Equal(("join", ScopePath.Root), (merged.Node, merged.Scope));
    }

    [Fact]
    public void Replaying_the_history_rebuilds_marking_and_id_counter()
    {
        var wf = Started();
        var kids = wf.SplitToken(TokenId.First, ["a", "b"], "fork", "f");
        wf.MoveToken(kids[0], "a2", "t-a", Actor);
        wf.CancelToken(kids[1], "lost");

        // The uncommitted events (start, split, move, cancel) are the whole history, so
        // FromHistory must rebuild everything from them alone.
        var replayed = WorkflowInstance.FromHistory(wf.Id, wf.GetUncommittedEvents().ToList());

        Assert.Equal(wf.Marking, replayed.Marking);
        Assert.Equal(("order", 3), (replayed.DefinitionKey, replayed.DefinitionVersion));
        Assert.Equal(wf.Version, replayed.Version);
        // Both instances mint the same id on the same join only if replay also restored the id
        // counter, not just the marking.
        Assert.Equal(wf.JoinTokens([kids[0]], "j", ScopePath.Root), replayed.JoinTokens([kids[0]], "j", ScopePath.Root));
    }

    [Fact]
    public void Commands_on_a_token_outside_the_marking_throw()
    {
        var wf = Started();
        var ghost = new TokenId(42);

        Assert.Throws<InvalidOperationException>(() => wf.MoveToken(ghost, "x", "t", Actor));
        Assert.Throws<InvalidOperationException>(() => wf.CancelToken(ghost, "r"));
        Assert.Throws<InvalidOperationException>(() => wf.SplitToken(ghost, ["a"], "g", "k"));
        Assert.Throws<InvalidOperationException>(() => wf.JoinTokens([TokenId.First, ghost], "j", ScopePath.Root));
        // An empty branch list is an argument error, distinct from the state error raised for a
        // token not in the marking.
        Assert.Throws<ArgumentException>(() => wf.SplitToken(TokenId.First, [], "g", "k"));
        // Only the Start event remains, so every rejected command above left no event behind.
        Assert.Single(wf.GetUncommittedEvents());
    }

    [Fact]
    public void Suspension_is_cleared_by_resume_which_keeps_its_outcome()
    {
        var wf = Started();
        // The suspension is keyed by token and exposes its request id until a resume clears it.
        wf.RecordTokenSuspended(TokenId.First, "start", "t1", 0, "req-1");
        Assert.Equal("req-1", wf.SuspensionFor(TokenId.First)!.RequestId);

        wf.RecordTokenResumed(TokenId.First, "start", ResumeDecision.Denied, ResumeWaitKind.Approval);

        Assert.Null(wf.SuspensionFor(TokenId.First));
        // Resuming drops the suspension but keeps the decision and wait kind readable for that
        // token.
        Assert.Equal((ResumeDecision.Denied, ResumeWaitKind.Approval), wf.ResumeOutcomeFor(TokenId.First));
    }

    [Fact]
    public void Only_plugin_op_effects_are_kept_for_compensation()
    {
        var wf = Started();
        wf.RecordEffectApplied(TokenId.First, "start", "e1", WorkflowEffectKind.PluginOp, "c1");
        wf.RecordEffectApplied(TokenId.First, "start", "e2", WorkflowEffectKind.SetField, "c2");

        // The SetField effect e2 is left out. Only the PluginOp entry comes back, as node, effect
        // id and its last argument.
        Assert.Equal([("start", "e1", "c1")], wf.AppliedEffectsFor(TokenId.First));
        // A token with no recorded effects gives an empty list rather than throwing.
        Assert.Empty(wf.AppliedEffectsFor(new TokenId(9)));
    }

    [Fact]
    public void A_failed_case_is_never_completed_and_complete_is_idempotent()
    {
        var failed = Started();
        failed.Fail("boom");
        // Complete after Fail does not mark the case completed, and the failure reason stays.
        failed.Complete();
        Assert.Equal((true, false, "boom"), (failed.Failed, failed.Completed, failed.FailureReason));

        var done = Started();
        done.Complete();
        done.Complete();
        Assert.True(done.Completed);
        // Two events means the start plus one completion, so the second Complete recorded nothing.
        Assert.Equal(2, done.GetUncommittedEvents().Count);
    }
}
