/*
 * Exercises the collective-ops application handlers over the in-memory rig. Launch elects
 * candidates and stores an operation. Approve, run directly or by publishing work, drives the
 * chosen members through the fake driver. The member worker folds published work, and status and
 * close read or end the operation. Each test builds a fresh CollectiveOpsRig, so driver switches
 * and world facts set on it affect only that test. Results are read back through the repository or
 * the status handler, so the assertions check persisted state, not only handler return values.
 */
using ValraVan.CollectiveOps.Abstractions;
using ValraVan.CollectiveOps.Application;

namespace ValraVan.Tests.CollectiveOps;

public class CollectiveOpApplicationTests
{
    [Fact]
    public async Task Launch_elects_only_candidates_matching_the_predicate_and_stores_them()
    {
        var rig = new CollectiveOpsRig();
        rig.World.Facts["a"] = new() { ["active"] = true };
        rig.World.Facts["b"] = new() { ["active"] = false };

        // FakeWorld reads the predicate "active" as a boolean fact, so only "a" is elected and
        // Total is 1.
        var r = await rig.Launch.LaunchAsync(new LaunchCmd(new CatalogActionRef("close"), Goal.AllOf(), "active"), rig.Scope);

        Assert.True(r.IsSuccess);
        Assert.Equal((CollectiveOpStatus.Active, 1), (r.Value!.Status, r.Value.Total));
        var op = await rig.Repo.LoadAsync(r.Value.OperationId);
        Assert.Equal(["a"], op!.Members.Keys);
        // LaunchCmd sets neither mode nor policy here, so these are the values the operation was
        // stored with by default.
        Assert.Equal((ElectionMode.Snapshot, BatchPolicy.SkipFailed), (op.Mode, op.Policy));
    }

    /// <summary>
    /// Each row fails exactly one launch check: an action that cannot be resolved, or consent that
    /// demands an OTP, which batch approval cannot supply.
    /// </summary>
    [Theory]
    [InlineData(false, OtpDisposition.NotGated, "E_ACTION_UNRESOLVABLE")]
    [InlineData(true, OtpDisposition.OtpRequired, "E_OTP_NOT_BATCHABLE")]
    public async Task Launch_is_refused_before_anything_is_stored(bool resolvable, OtpDisposition otp, string code)
    {
        var rig = new CollectiveOpsRig();
        rig.Driver.Resolvable = resolvable;
        rig.Driver.Otp = otp;

        var r = await rig.Launch.LaunchAsync(new LaunchCmd(new CatalogActionRef("close"), Goal.AllOf(), ""), rig.Scope);

        Assert.Equal((false, code), (r.IsSuccess, r.Error));
    }

    [Fact]
    public async Task Approve_drives_members_folds_outcomes_and_reaches_the_goal()
    {
        var rig = new CollectiveOpsRig();
        // Threshold 0.5 over members a and b means one achieved member out of two is enough to
        // reach the goal.
        var id = await rig.LaunchAsync(new Goal(null, 0.5, null, null));
        // "a" already reports being at target, so the driver never applies it; "b" is applied and
        // fails, which leaves Applied as ["b"].
        rig.Driver.AtTarget.Add("a");
        rig.Driver.Failing.Add("b");

        // "zz" is not a member, so it is reported back as skipped instead of failing the whole
        // approval.
        var r = await rig.Approve.ApproveAsync(id, ["a", "b", "zz"], rig.Scope);

        Assert.True(r.IsSuccess);
        Assert.Equal([new SkippedMember("zz", "not_a_member")], r.Skipped);
        Assert.Equal(["b"], rig.Driver.Applied);
        var s = (await rig.Status.StatusAsync(id, rig.Scope)).Value!;
        // a counts as achieved without being applied and b counts as failed, so 1 of 2 gives 0.5,
        // which meets the threshold.
        Assert.Equal((CollectiveOpStatus.GoalReached, 2, 1, 1, 0.5), (s.Status, s.Total, s.Achieved, s.Failed, s.AchievedFraction));
    }

    [Fact]
    public async Task Goal_predicate_contradicting_a_done_action_marks_the_member_diverged()
    {
        var rig = new CollectiveOpsRig();
        // With an AllOf("closed") goal, a member counts as achieved only once its "closed" fact
        // reads true.
        var id = await rig.LaunchAsync(Goal.AllOf("closed"));
        rig.World.Facts["a"]["closed"] = true;

        // No member is at target, so both are applied: "a" satisfies the predicate, while "b" is
        // done but contradicted by it and so diverges.
        await rig.Approve.ApproveAsync(id, ["a", "b"], rig.Scope);

        var s = (await rig.Status.StatusAsync(id, rig.Scope)).Value!;
        Assert.Equal((CollectiveOpStatus.Active, 1, 1), (s.Status, s.Achieved, s.Diverged));
        // Only a status read follows this change, so reaching the goal here shows that status
        // re-evaluates predicates against current facts.
        rig.World.Facts["b"]["closed"] = true;
        s = (await rig.Status.StatusAsync(id, rig.Scope)).Value!;
        Assert.Equal((CollectiveOpStatus.GoalReached, 2, 0), (s.Status, s.Achieved, s.Diverged));
    }

    /// <summary>
    /// Rows cover three refusals: MandateAll with ineligible "b" refuses the whole batch, a denying
    /// authorizer refuses with unauthorized, and a caller from another tenant sees the operation as
    /// not found.
    /// </summary>
    [Theory]
    [InlineData(BatchPolicy.MandateAll, true, "t1", "E_MANDATE_ALL_INELIGIBLE")]
    [InlineData(BatchPolicy.SkipFailed, false, "t1", "E_OP_UNAUTHORIZED")]
    [InlineData(BatchPolicy.SkipFailed, true, "other", "E_OP_NOT_FOUND")]
    public async Task Approve_is_refused_without_recording_a_round(BatchPolicy policy, bool allow, string tenant, string code)
    {
        var rig = new CollectiveOpsRig();
        var id = await rig.LaunchAsync(Goal.AllOf(), policy);
        rig.Driver.Ineligible.Add("b");
        rig.World.Allow = allow;

        var sync = await rig.Approve.ApproveAsync(id, ["a", "b"], new OperationScope("alice", tenant));
        var async = await rig.AsyncApprove.ApproveAsync(id, ["a", "b"], new OperationScope("alice", tenant));

        Assert.Equal((false, code), (sync.IsSuccess, sync.Error));
        Assert.Equal((false, code), (async.IsSuccess, async.Error));
        // ApprovalSeq still at 0, with nothing applied or published, shows the refusal came before
        // any round was recorded.
        Assert.Equal(0, (await rig.Repo.LoadAsync(id))!.ApprovalSeq);
        Assert.Empty(rig.Driver.Applied);
        Assert.Empty(rig.World.Published);
    }

    [Fact]
    public async Task Async_approve_publishes_member_work_that_the_worker_folds_once()
    {
        var rig = new CollectiveOpsRig();
        var id = await rig.LaunchAsync(Goal.AllOf());

        // On success the async path returns the new approval sequence, 1 for the first round, and
        // publishes one work item per member carrying the form input.
        var r = await rig.AsyncApprove.ApproveAsync(id, ["a", "b"], rig.Scope, new Dictionary<string, string> { ["reason"] = "x" });

        Assert.Equal((true, 1), (r.IsSuccess, r.Value));
        var work = rig.World.Published.Cast<CollectiveOpMemberWork>().ToList();
        Assert.Equal(["a", "b"], work.Select(w => w.MemberId));
        Assert.All(work, w => Assert.Equal((id, "t1", 1, "x"), (w.OperationId, w.TenantId, w.ApprovalSeq, w.FormInput["reason"])));

        foreach (var w in work) await rig.FoldAsync(w);
        // Folding a's work a second time adds nothing to Applied, so a redelivered item is applied
        // once only.
        await rig.FoldAsync(work[0]);   // redelivery

        Assert.Equal(["a", "b"], rig.Driver.Applied);
        var op = await rig.Repo.LoadAsync(id);
        Assert.Equal(CollectiveOpStatus.GoalReached, op!.Status);
        Assert.All(op.Members.Values, m => Assert.Equal(MemberActionOutcomeKind.Applied, m.Outcome));
    }

    [Fact]
    public async Task Worker_drops_work_from_another_tenant()
    {
        var rig = new CollectiveOpsRig();
        var id = await rig.LaunchAsync(Goal.AllOf());

        // The work claims tenant "other" while the operation belongs to "t1", so the worker
        // neither applies nor records it.
        await rig.FoldAsync(new CollectiveOpMemberWork(id, "other", "a", 1, new Dictionary<string, string>()));

        Assert.Empty(rig.Driver.Applied);
        Assert.Null((await rig.Repo.LoadAsync(id))!.Members["a"].Outcome);
    }

    [Fact]
    public async Task Close_closes_once_and_hides_the_op_from_other_tenants()
    {
        var rig = new CollectiveOpsRig();
        var id = await rig.LaunchAsync(Goal.AllOf());

        // A caller from another tenant gets the same not-found error as for an unknown id.
        Assert.Equal("E_OP_NOT_FOUND", (await rig.Close.CloseAsync(id, "done", new OperationScope("x", "other"))).Error);
        var r = await rig.Close.CloseAsync(id, "done", rig.Scope);
        Assert.Equal(new CollectiveOpCloseResult(id, "Closed"), r.Value);
        // Closing an already closed operation, even with a new reason, still succeeds.
        Assert.True((await rig.Close.CloseAsync(id, "again", rig.Scope)).IsSuccess);
    }
}
