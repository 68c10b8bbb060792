/*
 * Checks how WorkflowEffectPlan.Build compiles workflow effects into saga steps. It covers which
 * kinds need a catalog binding, how an unbound effect is dropped or refused by its orphan policy,
 * how an authored failure becomes a refused step, and when a compensation can be dispatched. The
 * binder passed to Build returns a step kind or null, and null marks an effect that cannot be
 * bound.
 */
using ValraVan.Saga;
using ValraVan.Workflow.Abstractions;

namespace ValraVan.Tests.Saga;

public class WorkflowEffectPlanTests
{
    /// <summary>
    /// Shared by every effect without parameters; nothing in these tests writes to it.
    /// </summary>
    private static readonly Dictionary<string, string> NoParams = new();

    /// <summary>
    /// Every effect targets plugin crm and operation open, with action id crm:open, and defaults to
    /// the Block orphan policy.
    /// </summary>
    private static WorkflowEffect Effect(string id, WorkflowEffectKind kind, string? compensation = null,
        WorkflowOrphanPolicy orphan = WorkflowOrphanPolicy.Block, Dictionary<string, string>? parameters = null) =>
        new(id, kind, "crm", "open", parameters ?? NoParams, compensation, orphan, ActionId: "crm:open");

    private static AuthoredSagaStep Single(WorkflowEffect effect, SagaStepKind? bound = SagaStepKind.PluginOp)
        => Assert.Single(WorkflowEffectPlan.Build("case", 3, [effect], _ => bound).Plan.Steps);

    [Fact]
    public void Authored_failure_compiles_to_a_refused_step_with_the_authored_reason()
    {
        var step = Single(Effect("f", WorkflowEffectKind.Fail,
            parameters: new() { ["reason"] = "stop here", ["b"] = "2", ["a"] = "1" }), bound: null);

        Assert.Equal(SagaStepErrorCodes.AuthoredFailure, step.Action.RefusalCode);
        // The authored reason comes first, then the other parameters sorted by key. b=2 and a=1
        // come out as a=1, b=2, and the reason key is not repeated.
        Assert.Equal("stop here (a=1, b=2)", step.Action.RefusalReason);
        Assert.Null(step.Compensation);
    }

    [Theory]
    [InlineData(WorkflowEffectKind.Subprocess, SagaStepKind.Subprocess)]
    [InlineData(WorkflowEffectKind.StatusProjection, SagaStepKind.StatusProjection)]
    public void Subprocess_and_status_effects_map_without_catalog_binding(WorkflowEffectKind kind, SagaStepKind expected)
    {
        // The binder returns null, yet these kinds still map, so they never consult the catalog.
        var step = Single(Effect("s", kind), bound: null);

        Assert.Equal(expected, step.Action.Kind);
        Assert.Null(step.Action.RefusalCode);
    }

    [Fact]
    public void Unbound_effect_is_dropped_only_under_drop_policy_else_refused()
    {
        var result = WorkflowEffectPlan.Build("case", 1,
            [Effect("drop", WorkflowEffectKind.PluginOp, orphan: WorkflowOrphanPolicy.Drop),
             Effect("block", WorkflowEffectKind.PluginOp)], _ => null);

        // Both effects are unbound. The Drop one is listed as dropped and produces no step, while
        // the Block one stays as a step refused as orphaned.
        Assert.Equal(["drop"], result.DroppedEffectIds);
        var step = Assert.Single(result.Plan.Steps);
        Assert.Equal("block", step.StepId);
        Assert.Equal(SagaStepErrorCodes.ActionOrphaned, step.Action.RefusalCode);
    }

    [Theory]
    [InlineData(WorkflowEffectKind.PluginOp, "close", null)]
    [InlineData(WorkflowEffectKind.PluginOp, " ", SagaStepErrorCodes.CompensationNotDispatchable)]
    [InlineData(WorkflowEffectKind.Webhook, "close", SagaStepErrorCodes.CompensationNotDispatchable)]
    public void Only_a_plugin_op_with_a_named_compensation_gets_a_dispatchable_reversal(
        WorkflowEffectKind kind, string compensation, string? refusal)
    {
        var step = Single(Effect("e", kind, compensation));

        // A compensation object exists even when it cannot be dispatched; the refusal code tells
        // the cases apart. A blank name counts as no name, and a Webhook is refused even when
        // named. A dispatchable reversal reuses the effect's plugin with the compensation name as
        // its operation.
        Assert.NotNull(step.Compensation);
        Assert.Equal(refusal, step.Compensation!.RefusalCode);
        if (refusal is null)
        {
            Assert.Equal(("crm", "close"), (step.Compensation.Plugin, step.Compensation.Operation));
        }
    }
}
