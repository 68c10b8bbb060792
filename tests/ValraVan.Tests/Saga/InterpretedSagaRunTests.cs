/*
 * Runs workflow effects end to end through the interpreted saga. WorkflowEffectPlan.Build turns
 * effects into an authored plan, SagaPlanBuilder.Build turns that into the runner's input, and the
 * runner from AddInterpretedSaga executes it against a recording invoker. The invoker captures
 * plugin, operation and bound id for each call, so order, template binding and compensation can be
 * asserted directly. LedgerAudit.Project turns the run's steps into audit rows, which are checked
 * for rollback marking.
 */
using System.Text.Json;
using Dispatch.IO.Saga;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Saga;
using ValraVan.Workflow.Abstractions;
using ValraVan.Workflow.Abstractions.Execution;

namespace ValraVan.Tests.Saga;

public class InterpretedSagaRunTests
{
    /// <summary>
    /// Always returns success, so any failed run comes from the plan itself.
    /// </summary>
    private sealed class RecordingInvoker : IWorkflowOperationInvoker
    {
        public List<string> Calls { get; } = [];

        public Task<WorkflowOperationResult> InvokeAsync(string pluginKey, string operationName, JsonDocument parameters,
            WorkflowOperationScope scope, string correlationId, CancellationToken ct)
        {
            // GetProperty throws if the JSON has no id property, so every plugin-op effect here
            // carries an id parameter.
            Calls.Add($"{pluginKey}:{operationName}:{parameters?.RootElement.GetProperty("id").GetString()}");
            return Task.FromResult(WorkflowOperationResult.Ok());
        }
    }

    /// <summary>
    /// Builds a fresh container per run. The context carries the scope t1/u1 and a ticket variable
    /// of T-7.
    /// </summary>
    private static async Task<(SagaRunOutcome Run, RecordingInvoker Invoker)> RunAsync(params WorkflowEffect[] effects)
    {
        var invoker = new RecordingInvoker();
        var services = new ServiceCollection().AddLogging().AddSingleton<IWorkflowOperationInvoker>(invoker);
        services.AddInterpretedSaga();
        // await using disposes the provider when the method returns, so the outcome and invoker
        // are handed back as plain values.
        await using var sp = services.BuildServiceProvider();
        var runner = sp.GetRequiredService<ISagaStepRunner<InterpretedSagaState, SagaExecutionContext>>();

        // The binder maps every effect to PluginOp, so nothing is dropped or refused as orphaned.
        // A Fail effect still becomes a failing step because of its kind.
        var plan = WorkflowEffectPlan.Build("case", 1, effects, _ => SagaStepKind.PluginOp);
        var context = new SagaExecutionContext(new WorkflowOperationScope("t1", "u1"),
            new Dictionary<string, string> { ["ticket"] = "T-7" });
        var run = await runner.RunAsync("run-1", SagaPlanBuilder.Build(plan.Plan), context);
        return (run, invoker);
    }

    private static WorkflowEffect PluginOp(string id, string operation, string? compensation = null) =>
        new(id, WorkflowEffectKind.PluginOp, "crm", operation,
            new Dictionary<string, string> { ["id"] = "{{ticket}}" }, compensation);

    [Fact]
    public async Task Workflow_effects_run_in_order_with_bound_parameters()
    {
        var (run, invoker) = await RunAsync(PluginOp("a", "open"), PluginOp("b", "notify"));

        Assert.Equal(SagaRunStatus.Completed, run.Status);
        Assert.Equal(["crm:open:T-7", "crm:notify:T-7"], invoker.Calls);
        // In a run that completes, no audit row is marked as a rollback.
        Assert.All(LedgerAudit.Project(run.Steps), r => Assert.False(r.IsRollback));
    }

    [Fact]
    public async Task Authored_failure_rolls_back_completed_steps_and_audits_the_rollback()
    {
        var fail = new WorkflowEffect("stop", WorkflowEffectKind.Fail, "", "",
            new Dictionary<string, string> { ["reason"] = "no" });

        var (run, invoker) = await RunAsync(PluginOp("a", "open", compensation: "close"), fail);

        Assert.NotEqual(SagaRunStatus.Completed, run.Status);
        // After stop fails, a's compensation close runs with the same bound id. stop has no
        // compensation, so it adds no call.
        Assert.Equal(["crm:open:T-7", "crm:close:T-7"], invoker.Calls);
        var audit = LedgerAudit.Project(run.Steps);
        // Audit order: both steps are attempted, a is applied, stop fails, then a is compensated.
        Assert.Equal(
            [(LedgerAuditEvent.Attempted, "a"), (LedgerAuditEvent.Applied, "a"),
             (LedgerAuditEvent.Attempted, "stop"), (LedgerAuditEvent.Failed, "stop"),
             (LedgerAuditEvent.Compensated, "a")],
            audit.Select(r => (r.Event, r.StepId)));
        // Index 3 is stop's Failed row, and it carries the authored-failure code.
        Assert.Equal(SagaStepErrorCodes.AuthoredFailure, audit[3].ErrorCode);
        Assert.Equal([false, false, false, false, true], audit.Select(r => r.IsRollback));
    }
}
